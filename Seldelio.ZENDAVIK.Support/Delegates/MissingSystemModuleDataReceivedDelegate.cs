using System.Collections.Generic;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// The target reported the system modules it cannot find.
    /// </summary>
    public delegate void MissingSystemModuleDataReceivedDelegate(List<MissingSystemModule> missing);
}
