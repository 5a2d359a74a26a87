namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// One active error of the target: its root, specific code and severity, each one byte of the
    /// target's error list.
    /// </summary>
    public class TargetErrorCode
    {
        public enum ErrorRoot : byte
        {
            Error = 0,
            Warning = 1
        }

        public enum ErrorSeverity : byte
        {
            Information = 0,
            Warning = 1,
            Error = 2
        }

        public ErrorRoot Root { get; set; }
        public byte Specific { get; set; }
        public ErrorSeverity Severity { get; set; }
    }
}
