using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// The state of a configuration update on the target changed, with its description.
    /// </summary>
    public delegate void ConfigurationUpdateStatusDelegate(ConfigurationUpdateState state, string description);
}
