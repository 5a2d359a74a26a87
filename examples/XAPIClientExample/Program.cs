/*
 * Connects an XAPIClient to the driver service, prints the connected target's details and
 * disconnects.
 */
using System;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Examples
{
    /// <summary>
    /// Connects to the running driver service, prints the connected target's information and
    /// disconnects.
    /// </summary>
    public static class XAPIClientExample
    {
        public static int Main(string[] args)
        {
            XAPIClient client = new XAPIClient();
            if (client.Connect() != 0)
            {
                Console.WriteLine("The driver service is not running.");
                return 1;
            }

            // A null result is taken to mean that no target is connected, and the client is still
            // disconnected below.
            TargetInfo info = client.GetConnectedTargetInfo();
            if (info == null)
            {
                Console.WriteLine("No target is connected.");
            }
            else
            {
                Console.WriteLine("Serial number: " + info.SerialNumber);
                Console.WriteLine("Part number:   " + info.SystemPartNumber);
                Console.WriteLine("Version:       " + info.SystemVersion);
                Console.WriteLine("Operating:     " + info.ElapsedOperatingTime);
            }

            client.Disconnect();
            // Exit codes: 1 when Connect returned nonzero (Disconnect is then skipped), 2 when no
            // target info came back, and 0 when it was printed.
            return info == null ? 2 : 0;
        }
    }
}
