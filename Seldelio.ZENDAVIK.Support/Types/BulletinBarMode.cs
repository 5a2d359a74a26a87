namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// Mode of the bulletin bar shown by the Management Utility and its tray popup: OFF hides the
    /// bar, the others pick its colours and icon.
    /// </summary>
    public enum BulletinBarMode
    {
        OFF = 0,
        INFO,
        CAUTION,
        ERROR
    }
}
