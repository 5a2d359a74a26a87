/*
 * Runs one RP1210 CAN session through ManagedDriverInterop: it connects on channel 1, prints the
 * versions and an error text, opens the filters, sends one extended frame, reads replies for two
 * seconds and disconnects. Every later call passes the client ID that connect returned, and the
 * finally block disposes the wrapper on every exit.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using DriverInterop;
using Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared;

namespace Seldelio.ZENDAVIK.Examples
{
    /// <summary>
    /// An RP1210 application's part: connects a CAN client on channel 1, reads the version and an
    /// error text, lets all frames pass, sends one extended frame, prints what comes back within two
    /// seconds and disconnects.
    /// </summary>
    public static class RP1210Example
    {
        public static unsafe int Main(string[] args)
        {
            ManagedDriverInterop interop = new ManagedDriverInterop();
            try
            {
                short client;
                // GetBytes adds no terminator, so the trailing \0 ends the C string that the
                // driver reads.
                fixed (byte* protocol = Encoding.ASCII.GetBytes("CAN:Channel=1\0"))
                {
                    client = interop.RP1210ClientConnect(1, (sbyte*)protocol, 0, 100, 0);
                }
                sbyte* text = stackalloc sbyte[80];
                // Client IDs run from 0 to 127, so a value of 128 or more is an error code.
                if (client >= 128)
                {
                    interop.RP1210GetErrorMsg(client, text, 0);
                    Console.WriteLine("Connect failed (" + client + "): " + new string(text));
                    return 1;
                }
                Console.WriteLine("Client " + client);

                sbyte dllMajor, dllMinor, apiMajor, apiMinor;
                interop.RP1210ReadVersion(&dllMajor, &dllMinor, &apiMajor, &apiMinor);
                // The version parts come back as ASCII characters, which is why they are cast to
                // char.
                Console.WriteLine("DLL version " + (char)dllMajor + "." + (char)dllMinor + ", API version " + (char)apiMajor + "." + (char)apiMinor);
                interop.RP1210GetErrorMsg(141, text, client);
                Console.WriteLine("Error 141: " + new string(text));

                // An RP1210 client starts with its filters blocking all messages, so without this
                // call the read loop would receive nothing.
                interop.RP1210SendCommand((short)RP1210Parameters.Commands.SetAllFiltersToPass, client, null, 0);

                // Extended frame 0x18FEF100 with eight data bytes.
                byte[] frame = { 1, 0x18, 0xFE, 0xF1, 0x00, 1, 2, 3, 4, 5, 6, 7, 8 };
                // Type byte 1 means an extended frame, then the ID follows as four bytes with the
                // high byte first, then the data, so 1 + 4 + 8 gives 13 bytes.
                fixed (byte* f = frame)
                {
                    Console.WriteLine("Send: " + interop.RP1210SendMessage(client, (sbyte*)f, (short)frame.Length, 0, 0));
                }

                sbyte* buffer = stackalloc sbyte[64];
                Stopwatch sw = Stopwatch.StartNew();
                // The reads do not block: after a message arrives it reads again at once so queued
                // messages drain, and an empty or failed read (0 or less) sleeps 50 ms.
                while (sw.ElapsedMilliseconds < 2000)
                {
                    short n = interop.RP1210ReadMessage(client, buffer, 64, 0);
                    if (n > 0)
                    {
                        StringBuilder sb = new StringBuilder("Read " + n + " bytes:");
                        for (int i = 0; i < n; i++)
                        {
                            sb.Append(' ').Append(((byte)buffer[i]).ToString("X2"));
                        }
                        Console.WriteLine(sb);
                    }
                    else
                    {
                        Thread.Sleep(50);
                    }
                }

                Console.WriteLine("Disconnect: " + interop.RP1210ClientDisconnect(client));
                return 0;
            }
            finally
            {
                interop.Dispose();
            }
        }
    }
}
