/*
 * Holds 50 as the chunk count constant for XAPI log transfers.
 */
namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Common
{
    public static class XAPILogTransfer
    {
        public const int LogChunkCount = 50;
    }
}
