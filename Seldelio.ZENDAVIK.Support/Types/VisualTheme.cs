namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// Colour theme of the suite's windows, kept in the system settings.
    /// </summary>
    public enum VisualTheme
    {
        Dark = 0,
        Light
    }
}
