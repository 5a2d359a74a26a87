/*
 * Groups the fault logging and CAN logging configurations, creating both on construction and
 * clearing both together.
 */
namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    public class LoggingConfiguration
    {
        public FaultLoggingConfiguration FaultLoggingConfig;

        public CANLoggingConfiguration CANLoggingConfig;

        public LoggingConfiguration()
        {
            FaultLoggingConfig = new FaultLoggingConfiguration();
            CANLoggingConfig = new CANLoggingConfiguration();
        }

        public void ClearConfig()
        {
            // Each part is cleared only if it is not null; FaultLoggingConfig clears only its
            // fault list.
            if (FaultLoggingConfig != null) { FaultLoggingConfig.ClearConfig(); }
            if (CANLoggingConfig != null) { CANLoggingConfig.ClearConfig(); }
        }
    }
}
