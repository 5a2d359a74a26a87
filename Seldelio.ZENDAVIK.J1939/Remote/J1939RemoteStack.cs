/*
 * Declares an internal class with no fields, methods or behaviour.
 */
using Seldelio.ZENDAVIK.J1939.Stack;
using Seldelio.ZENDAVIK.J1939.Types;
using Seldelio.ZENDAVIK.Support.Types;
namespace Seldelio.ZENDAVIK.J1939.Remote
{
    class J1939RemoteStack
    {
    }
}
