using System.Collections.Generic;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Returns the target's active errors.
    /// </summary>
    public delegate List<TargetErrorCode> GetActiveTargetErrorsDelegate();
}
