using System.Net;

namespace Seldelio.ZENDAVIK.TCPIP.Discovery
{
  public class NetworkClientProfile
  {
    public IPAddress TargetIPAddress { get; set; }
    public int TargetCommsPort { get; set; }
    public string TargetSerialNumber { get; set; }

    public string FullyQualifiedAddress
    {
      get { return $"{TargetIPAddress.ToString()}:{TargetCommsPort}"; }
    }
  }
}
