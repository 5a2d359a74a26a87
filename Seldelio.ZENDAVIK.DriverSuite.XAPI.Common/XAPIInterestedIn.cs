/*
 * Values the server passes to a client's IsInterestedIn callback query.
 */
namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Common
{
    public enum XAPIInterestedIn
    {
        Logs = 0,
        PendingModuleProgrammingOperations = 1
    }
}
