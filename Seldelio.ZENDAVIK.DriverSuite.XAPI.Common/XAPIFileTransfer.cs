/*
 * Holds 50000 as the chunk size constant for XAPI file transfers.
 */
namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Common
{
    public static class XAPIFileTransfer
    {
        public const int FileChunkSize = 50000;
    }
}
