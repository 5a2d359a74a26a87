// Stand-in for the ZENDAVIK adapter device: its state, the links to it and the dispatch of CLD
// frames by root category (024's CLDRootCommands).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;

namespace Seldelio.ZENDAVIK.Stubs.Device
{
    /// <summary>
    /// The device. Each area of the protocol is in its own file (SystemArea, Messaging, Files,
    /// Configuration, Logs).
    /// </summary>
    public partial class Device
    {
        public const ushort SystemInteractionCategory = 0;
        public const ushort CANMessagingCategory = 10;
        public const ushort FileTransferCategory = 14;
        public const ushort SystemProgrammingCategory = 15;
        public const ushort SystemConfigurationCategory = 16;
        public const ushort SystemCommandCategory = 17;
        public const ushort LoggingCategory = 19;
        public const ushort J1708MessagingCategory = 20;
        public const ushort SecureMessagingCategory = 21;

        private readonly DeviceSettings settings;
        private readonly List<Connection> connections = new List<Connection>();
        private readonly object stateLock = new object();

        /// <summary>
        /// Prints every message received when set.
        /// </summary>
        public bool Trace;

        public Device(DeviceSettings settings)
        {
            this.settings = settings;
            dataLinkAdapter = settings.DataLinkAdapter;
            operatingMode = settings.OperatingMode;
            productId = (string[])settings.ProductId.Clone();
            startTime = DateTime.UtcNow;
            Directory.CreateDirectory(settings.StoreDirectory);
            // The configuration and CAN log files the settings name are put in the device's file
            // store, unless the store already holds them from an earlier run.
            if (settings.ConfigurationSource != null && settings.ConfigurationPath != "" && !File.Exists(LocalPath(settings.ConfigurationPath)))
            {
                CopyIntoStore(settings.ConfigurationSource, settings.ConfigurationPath);
            }
            foreach (Tuple<string, string> f in settings.CANLogFiles)
            {
                if (!File.Exists(LocalPath(settings.CANLogPath + f.Item1)))
                {
                    CopyIntoStore(f.Item2, settings.CANLogPath + f.Item1);
                }
            }
        }

        public void Attach(Connection c)
        {
            lock (connections)
            {
                connections.Add(c);
            }
            Console.WriteLine("device: link opened");
            c.Start();
        }

        public void Detach(Connection c)
        {
            lock (connections)
            {
                if (!connections.Remove(c))
                {
                    return;
                }
            }
            EndConfigUpdate(c);
            Console.WriteLine("device: link closed");
        }

        public void CloseAll()
        {
            foreach (Connection c in Links())
            {
                c.Close();
            }
        }

        private List<Connection> Links()
        {
            lock (connections)
            {
                return connections.ToList();
            }
        }

        /// <summary>
        /// Sends one child message to every open link (pushed, not asked for).
        /// </summary>
        private void Broadcast(ushort category, ushort command, IEnumerable<byte> data)
        {
            foreach (Connection c in Links())
            {
                c.Send(category, command, data);
            }
        }

        /// <summary>
        /// Hands a top-level frame to its area.
        /// </summary>
        public void Handle(Connection c, CLDMessage frame)
        {
            if (frame.Command == SecureMessagingCategory)
            {
                // A secure container could only be opened with a session key, and no session is
                // ever established: the session needs a signing key this device does not hold.
                Console.WriteLine("device: secure container refused (no secure session)");
                return;
            }
            List<CLDMessage> children = new CLDProcessor().CLDGetComponents(frame.Data ?? new List<byte>(), false, false, true);
            foreach (CLDMessage m in children)
            {
                if (Trace)
                {
                    Console.WriteLine("device: <- category " + frame.Command + " command 0x" + m.Command.ToString("X2") + " (" + m.Data.Count + " bytes)" + (frame.Command == SystemInteractionCategory && m.Command == 0 && m.Data.Count == 2 ? " request 0x" + m.Data[0].ToString("X2") : ""));
                }
                switch (frame.Command)
                {
                    case SystemInteractionCategory: HandleSystemInteraction(c, m); break;
                    case CANMessagingCategory: HandleCAN(c, m); break;
                    case FileTransferCategory: HandleFileTransfer(c, m); break;
                    case SystemProgrammingCategory: HandleSystemProgramming(c, m); break;
                    case SystemConfigurationCategory: HandleSystemConfiguration(c, m); break;
                    case SystemCommandCategory: HandleSystemCommand(c, m); break;
                    case LoggingCategory: HandleLogging(c, m); break;
                    case J1708MessagingCategory: HandleJ1708(c, m); break;
                    default:
                        Console.WriteLine("device: category " + frame.Command + " command " + m.Command + " not handled");
                        break;
                }
            }
        }

        #region File store

        /// <summary>
        /// The local file holding a device path: the path under the store folder, with any ".."
        /// parts dropped so that nothing lands outside it.
        /// </summary>
        public string LocalPath(string devicePath)
        {
            string[] parts = devicePath.Replace('\\', '/').Split('/').Where(p => p != "" && p != "." && p != "..").ToArray();
            return Path.Combine(settings.StoreDirectory, Path.Combine(parts));
        }

        private void CopyIntoStore(string localSource, string devicePath)
        {
            string target = LocalPath(devicePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(localSource, target, true);
        }

        #endregion

        /// <summary>
        /// ASCII bytes of a text, cut or padded with zeros to width.
        /// </summary>
        public static byte[] Fixed(string text, int width)
        {
            var field = new byte[width];
            byte[] b = System.Text.Encoding.ASCII.GetBytes(text ?? "");
            Array.Copy(b, field, Math.Min(b.Length, width));
            return field;
        }
    }
}
