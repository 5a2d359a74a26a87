// Stand-in for the ZENDAVIK adapter device. It listens on loopback only and speaks the CLD protocol
// (folder 002) in the framing the driver service's NetworkClient uses: an int32 little-endian length,
// then that many bytes of CLD frames. stubs/libucc carries the service's USB bulk transfers to the
// same port in the same framing, so both paths reach this one device. Its identity, records and
// files come from the settings file given with --settings; it holds no key and verifies no licence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using Seldelio.ZENDAVIK.Support;

namespace Seldelio.ZENDAVIK.Stubs.Device
{
    /// <summary>
    /// Starts the device: reads the arguments and settings, then accepts connections until
    /// standard input ends or says "quit".
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Arguments: --settings FILE (required), --port N, --store DIR, --dla on|off (each overrides
        /// the settings file), --trace (print every message received). Standard input takes "dla on", "dla off", "errors" (push the error
        /// list again) and "quit".
        /// </summary>
        public static int Main(string[] args)
        {
            string settingsPath = null;
            string port = null;
            string store = null;
            string dla = null;
            bool trace = false;
            for (int i = 0; i < args.Length; i += 2)
            {
                if (args[i] == "--trace")
                {
                    trace = true;
                    i--;
                    continue;
                }
                if (i + 1 >= args.Length)
                {
                    Console.Error.WriteLine("missing value for " + args[i]);
                    return 2;
                }
                switch (args[i])
                {
                    case "--settings": settingsPath = args[i + 1]; break;
                    case "--port": port = args[i + 1]; break;
                    case "--store": store = args[i + 1]; break;
                    case "--dla": dla = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("unknown argument " + args[i]);
                        return 2;
                }
            }
            if (settingsPath == null)
            {
                Console.Error.WriteLine("usage: ZendavikDeviceStandIn.exe --settings FILE [--port N] [--store DIR] [--dla on|off] [--trace]");
                return 2;
            }

            DeviceSettings settings = DeviceSettings.Load(settingsPath);
            if (port != null) settings.Port = int.Parse(port);
            if (store != null) settings.StoreDirectory = store;
            if (dla != null) settings.DataLinkAdapter = dla == "on";

            var device = new Device(settings) { Trace = trace };
            var listener = new TcpListener(IPAddress.Loopback, settings.Port);
            listener.Start();
            Console.WriteLine("device: serial " + settings.SerialNumber + " listening on 127.0.0.1:" + settings.Port + ", store " + settings.StoreDirectory);

            var acceptThread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket s = listener.AcceptSocket();
                        device.Attach(new Connection(s, device));
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true };
            acceptThread.Start();

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                switch (line.Trim())
                {
                    case "dla on": device.SetDataLinkAdapter(true); break;
                    case "dla off": device.SetDataLinkAdapter(false); break;
                    case "errors": device.PushErrors(); break;
                }
            }
            // With standard input closed the device keeps serving until it is stopped, so it can
            // run in the background (e.g. "... < /dev/null &" ends input at once).
            if (line == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            listener.Stop();
            device.CloseAll();
            return 0;
        }
    }

    /// <summary>
    /// One link to the device (a TCP client or the USB bridge): reads length-prefixed messages,
    /// splits them into top-level CLD frames for the device, and sends replies the same way.
    /// </summary>
    public class Connection
    {
        private readonly Socket socket;
        private readonly Device device;
        private readonly object sendLock = new object();

        /// <summary>
        /// Per-link state of the areas (file transfers, pipes) kept by the device.
        /// </summary>
        public readonly Dictionary<string, object> State = new Dictionary<string, object>();

        public Connection(Socket socket, Device device)
        {
            this.socket = socket;
            this.device = device;
            socket.NoDelay = true;
        }

        /// <summary>
        /// Runs the receive loop on its own thread until the peer closes.
        /// </summary>
        public void Start()
        {
            new Thread(Receive) { IsBackground = true }.Start();
        }

        private void Receive()
        {
            var prefix = new byte[4];
            try
            {
                while (ReadExactly(prefix, 4))
                {
                    int length = BitConverter.ToInt32(prefix, 0);
                    if (length <= 0 || length > 65536 * 4)
                    {
                        break;
                    }
                    var data = new byte[length];
                    if (!ReadExactly(data, length))
                    {
                        break;
                    }
                    // Each message holds whole top-level frames, as the service sends them.
                    foreach (CLDMessage frame in new CLDProcessor().CLDGetComponents(data, length, true, false, true))
                    {
                        try
                        {
                            device.Handle(this, frame);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("device: error handling category " + frame.Command + ": " + ex.Message);
                        }
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            Close();
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = socket.Receive(buffer, got, count - got, SocketFlags.None);
                if (n <= 0)
                {
                    return false;
                }
                got += n;
            }
            return true;
        }

        /// <summary>
        /// Sends one top-level frame of the category holding the children, as one prefixed message.
        /// </summary>
        public void Send(ushort category, IEnumerable<CLDMessage> children, int source = 10, int destination = 15)
        {
            var top = new CLDMessage { Command = category, SourceAddress = source, DestinationAddress = destination };
            foreach (CLDMessage child in children)
            {
                top.AddChild(child);
            }
            List<byte> bytes = top.Serialise(true);
            bytes.InsertRange(0, ByteStuffing.PrimitiveToLittleArray(bytes.Count));
            lock (sendLock)
            {
                try
                {
                    socket.Send(bytes.ToArray());
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Sends one child message under the category.
        /// </summary>
        public void Send(ushort category, ushort command, IEnumerable<byte> data, int source = 10, int destination = 15)
        {
            Send(category, new[] { new CLDMessage { Command = command, Data = new List<byte>(data) } }, source, destination);
        }

        public void Close()
        {
            try
            {
                socket.Close();
            }
            catch { }
            device.Detach(this);
        }
    }
}
