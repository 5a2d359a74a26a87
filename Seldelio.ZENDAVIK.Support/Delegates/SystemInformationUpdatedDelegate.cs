using System.Collections.Generic;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// The target reported system information items, by key.
    /// </summary>
    public delegate void SystemInformationUpdatedDelegate(Dictionary<SystemInfoType, string> data);
}
