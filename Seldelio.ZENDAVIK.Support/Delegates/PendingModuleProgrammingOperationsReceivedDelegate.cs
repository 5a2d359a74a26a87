using System.Collections.Generic;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// The target reported the modules it still has to program.
    /// </summary>
    public delegate void PendingModuleProgrammingOperationsReceivedDelegate(List<PendingModuleProgrammingOperation> pending);
}
