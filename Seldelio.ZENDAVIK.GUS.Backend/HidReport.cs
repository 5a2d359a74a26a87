/*
 * Holds one HID report, an ID plus payload bytes; the sized constructor preallocates Data.
 */
namespace Seldelio.ZENDAVIK.GUS.Backend
{
    public class HidReport
    {
        public byte ReportId;
        public byte[] Data;

        public HidReport()
        {
        }

        public HidReport(int reportSize)
        {
            Data = new byte[reportSize];
        }
    }
}
