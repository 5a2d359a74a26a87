/*
 * Finds devices on the local networks by broadcasting a discovery request over UDP and collecting
 * their replies as NetworkClientProfile entries. Init builds the serialised request once, and
 * Discover reuses it for each private IPv4 address on the host's adapters, binding a socket to
 * that address and broadcasting to the discovery port. Replies go through HandleReceive, which
 * unpacks the nested CLD messages into a port and serial number. Init must run before Discover,
 * since it supplies the port, the processor and the request bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using Seldelio.ZENDAVIK.Support;

namespace Seldelio.ZENDAVIK.TCPIP.Discovery
{
  public class DiscoveryClient
  {
    private const int INTER_READ_WAIT_TIME_ms = 200;
    private const UInt16 ClusternetDiscoveryCategory = 18;
    /// <summary>
    /// Adapters whose name contains one of these substrings (case-sensitive) are skipped.
    /// </summary>
    private static readonly List<string> ExcludedNetworkAdapterStrings = new List<string> {"VirtualBox", "VMware"};
    private List<byte> discoveryRequest;
    private int discoveryPort;
    private CLDProcessor cldProcessor;

    DiscoveryUdpClient udp;

    public void Init(int port)
    {
      discoveryPort = port;
      cldProcessor = new CLDProcessor();

      BuildDiscoveryMessage();
    }

    enum ProtocolCommands
    {
      Request = 0,
      DiscoveryResponse = 1
    }

    /// <summary>
    /// Wraps a Request child carrying the little-endian 16-bit value 1 inside a top-level message
    /// of the discovery category.
    /// </summary>
    private void BuildDiscoveryMessage()
    {
      CLDMessage discoveryCommand = new CLDMessage()
      {
        Command = (int) ProtocolCommands.Request,
        Data = new List<byte>(),
        Length = 2
      };
      discoveryCommand.Data.AddRange(ByteStuffing.PrimitiveToLittleArray((UInt16) 1).GetRange(0, 2));

      CLDMessage top = new CLDMessage()
      {
        Command = ClusternetDiscoveryCategory
      };
      top.AddChild(discoveryCommand);

      discoveryRequest = top.Serialise(true);
    }

    private bool IsIPAddressPrivate(IPAddress ip)
    {
      try
      {
        int[] components = ip.ToString().Split(new string[] {"."}, StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s)).ToArray();

        if ((components[0] == 10) || ((components[0] == 192) && (components[1] == 168)) ||
            ((components[0] == 172) && (components[1] >= 16 && components[1] <= 31)))
        {
          return true;
        }

      }
      catch
      {
      }
      return false;
    }

    /// <summary>
    /// Sends to every address, then repeats the whole pass once if nothing was found. Per address,
    /// a reply-less run costs retries + noResponseRetries - 1 sends: retries 2 and
    /// noResponseRetries 3 gives 4. noResponseRetries and found carry over between addresses.
    /// </summary>
    public List<NetworkClientProfile> Discover(int retries, int timeout, int noResponseRetries) 
    {
      var found = new List<NetworkClientProfile>();

      int tries = 0;
      do
      {

        var natAddresses = new List<IPAddress>();
        var nics = NetworkInterface.GetAllNetworkInterfaces().Where( x => (x.OperationalStatus == OperationalStatus.Up) &&
                                                                        (x.NetworkInterfaceType == NetworkInterfaceType.Ethernet) ||
                                                                        (x.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet) ||
                                                                        (x.NetworkInterfaceType == NetworkInterfaceType.Wireless80211));

        foreach (NetworkInterface adapter in nics)
        {
          if (!ExcludedNetworkAdapterStrings.Any(s => adapter.Name.Contains(s)))
          {
            List<UnicastIPAddressInformation> uniAddresses = adapter.GetIPProperties().UnicastAddresses.ToList();
            foreach (UnicastIPAddressInformation uniAddress in uniAddresses)
            {
              if ((uniAddress.Address.AddressFamily == AddressFamily.InterNetwork) &&
                  IsIPAddressPrivate(uniAddress.Address))
              {
                natAddresses.Add(uniAddress.Address);  
              }
            }
          }
        }

        foreach (var ip in natAddresses)
        {
          // Any failure for this address is swallowed, and the next address is tried.
          try
          {

            int currentRetries = retries;

            udp = new DiscoveryUdpClient(new IPEndPoint(ip, discoveryPort));

            IAsyncResult result = null;
            // A receive started in one window stays pending into the next one, because result is
            // not reset on a resend.
            while (currentRetries > 0 || noResponseRetries > 0)
            {
              udp.Send(discoveryRequest.ToArray(), discoveryRequest.Count, new IPEndPoint(IPAddress.Broadcast, discoveryPort));

              Stopwatch stopwatch = new Stopwatch();
              stopwatch.Start();
              while (stopwatch.ElapsedMilliseconds < timeout)
              {
                if (result == null)
                {
                  result = udp.BeginReceive(null, null);
                }
                // Waits in 200 ms slices, so the timeout is checked at least that often.
                result.AsyncWaitHandle.WaitOne(INTER_READ_WAIT_TIME_ms);
                if (result.IsCompleted)
                {
                  IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
                  found.AddRange(HandleReceive(udp.EndReceive(result, ref remoteEP).ToList(), remoteEP));
                  result = null;
                }
              }
              stopwatch.Stop();
              currentRetries--;

              // Once the counted retries are used up, further sends continue only while no device
              // has answered.
              if (currentRetries <= 0)
              {
                if (found.Count == 0)
                {
                  noResponseRetries--;
                }
                else
                {
                  noResponseRetries = 0;
                }
              }
            }

            udp.Close();
          }
          catch
          {
          }
        }

        tries++;
      }
      while ((found.Count == 0) && (tries < 2));

      // Removes duplicate replies received on several addresses, keeping the first per ip:port.
      return found.GroupBy(x => x.FullyQualifiedAddress).Select(g => g.First()).ToList();
    }

    private List<NetworkClientProfile> HandleReceive(List<byte> data, IPEndPoint ip)
    {
      var result = new  List<NetworkClientProfile>();

      if (data.Count > 0)
      {
        var components = cldProcessor.CLDGetComponents(data.ToList(), true, false, true);
        foreach (CLDMessage msg in components)
        {
          UInt16 command = msg.Command;
          switch (command)
          {
            case ClusternetDiscoveryCategory:
              {
                var discoveryComponents = cldProcessor.CLDGetComponents(msg.Data, false, false, true);
                foreach (CLDMessage index in discoveryComponents)
                {
                  command = index.Command;
                  switch (command)
                  {
                    case (UInt16) ProtocolCommands.DiscoveryResponse:
                    {
                      // The first four bytes are a little-endian port, and the rest is the serial
                      // text. Fewer than four bytes makes GetRange throw.
                      var port = (int) ByteStuffing.LittleArrayToPrimitive(index.Data.GetRange(0, 4), typeof (int));
                      result.Add(new NetworkClientProfile()
                      {
                        TargetSerialNumber = index.Data.GetRange(4, index.Data.Count - 4).ToArray().PrintableASCIIString(false),
                        TargetCommsPort = port,
                        TargetIPAddress = ip.Address,
                      });
                    }
                      break;
                  }
                }
              }
              break;
          }
        }
      }
      return result;
    }
  }

  internal class DiscoveryUdpClient : UdpClient
  {
    internal DiscoveryUdpClient()
    {
      ModifySocketProperties();
    }

    internal DiscoveryUdpClient(IPEndPoint ipLocalEndPoint) : base(ipLocalEndPoint)
    {
      ModifySocketProperties();
    }

    private void ModifySocketProperties()
    {
      Socket udpSocket = Client;
      udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
      udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
    }
  }
}
