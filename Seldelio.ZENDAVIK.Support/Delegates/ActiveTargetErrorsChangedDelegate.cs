using System.Collections.Generic;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// The target reported the errors now active on it (an empty list when there are none).
    /// </summary>
    public delegate void ActiveTargetErrorsChangedDelegate(List<TargetErrorCode> errors);
}
