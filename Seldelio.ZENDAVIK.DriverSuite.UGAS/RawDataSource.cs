/*
 * Names the two links raw data can come from: USB or Ethernet.
 */
namespace Seldelio.ZENDAVIK.DriverSuite.UGAS
{
    public enum RawDataSource { USB, Ethernet };
}
