// Stand-in for the ZENDAVIK adapter device: system interaction (CLD category 0), answered in the
// layouts 024's SystemInteraction.Handler parses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using Seldelio.ZENDAVIK.Support;

namespace Seldelio.ZENDAVIK.Stubs.Device
{
    public partial class Device
    {
        /// <summary>Magic number the reboot command must carry (SystemInteraction.SystemReboot).</summary>
        private const uint RebootMagic = 0x4A652448;

        /// <summary>Module operation states on the wire (Support's ModuleOperationState values).</summary>
        private const byte ModuleProgramming = 2;
        private const byte ModuleProgrammingCompleted = 3;
        private const byte ModuleProgrammingError = 4;

        /// <summary>Product data operation responses (SystemInteraction.ProductDataRequestResponse).</summary>
        private const byte ProductDataWriteFailed = 0;
        private const byte ProductDataBadIdentifier = 2;
        private const byte ProductDataWriteSucceeded = 3;
        private const byte ProductDataNonCachedReadComplete = 4;

        private readonly DateTime startTime;
        private int operatingMode;
        private bool dataLinkAdapter;
        private string[] productId;
        private readonly HashSet<string> reprogramming = new HashSet<string>();
        private Timer rebootTimer;

        public void SetDataLinkAdapter(bool on)
        {
            dataLinkAdapter = on;
            Console.WriteLine("device: data link adapter " + (on ? "on" : "off"));
        }

        /// <summary>
        /// Sends the active error list (0x1E, 3 bytes each: root, specific, severity) to every link.
        /// </summary>
        public void PushErrors()
        {
            Broadcast(SystemInteractionCategory, 0x1E, settings.Errors.SelectMany(e => e));
        }

        private void HandleSystemInteraction(Connection c, CLDMessage m)
        {
            switch (m.Command)
            {
                case 0x00:
                    if (m.Data.Count >= 2)
                    {
                        AnswerRequest(c, (ushort)(m.Data[0] | (m.Data[1] << 8)));
                    }
                    break;
                case 0x18:
                    if (!c.State.ContainsKey("keepAlive"))
                    {
                        // The first keep-alive of a link is when the service has it open, so the
                        // active errors are pushed then.
                        c.State["keepAlive"] = true;
                        c.Send(SystemInteractionCategory, 0x1E, settings.Errors.SelectMany(e => e));
                    }
                    c.Send(SystemInteractionCategory, 0x18, new[] { (byte)operatingMode });
                    if (settings.PendingOperations.Count > 0)
                    {
                        // Module programming another host has pending is reported unasked while
                        // it lasts.
                        AnswerRequest(c, 0x47);
                    }
                    break;
                case 0x03:
                    if (m.Data.Count == 8)
                    {
                        Console.WriteLine("device: clock set to {0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", m.Data[5] | (m.Data[6] << 8), m.Data[4], m.Data[3], m.Data[2], m.Data[1], m.Data[0]);
                    }
                    break;
                case 0x1A:
                    operatingMode = 2;
                    Console.WriteLine("device: boot mode");
                    break;
                case 0x1B:
                    operatingMode = 1;
                    Console.WriteLine("device: run mode");
                    break;
                case 0x20:
                    if (m.Data.Count == 4 && BitConverter.ToUInt32(m.Data.ToArray(), 0) == RebootMagic)
                    {
                        Console.WriteLine("device: rebooting");
                        operatingMode = 3;
                        rebootTimer = new Timer(_ => operatingMode = 1, null, 3000, Timeout.Infinite);
                    }
                    break;
                case 0x1D:
                    c.Send(SystemInteractionCategory, 0x0F, new[] { ProductDataNonCachedReadComplete });
                    break;
                case 0x0E:
                    c.Send(SystemInteractionCategory, 0x0F, new[] { WriteProductData(m.Data) });
                    break;
                case 0x37:
                    Console.WriteLine("device: module probe (" + settings.Modules.Count + " modules)");
                    break;
                case 0x3C:
                    StartModuleReprogram(c, m.Data);
                    break;
                case 0x50:
                    if (m.Data.Count == 2)
                    {
                        lock (reprogramming)
                        {
                            reprogramming.Remove(m.Data[0] + "/" + m.Data[1]);
                        }
                    }
                    break;
                case 0x4B:
                    // A product licence is signed by its issuer. This device holds no key to
                    // verify one, so it refuses every licence and keeps its licence state.
                    Console.WriteLine("device: product licence refused (cannot be verified)");
                    c.Send(SystemInteractionCategory, 0x4D, new byte[] { 0 });
                    break;
                case 0x41:
                case 0x42:
                    // Login and logout are accepted only inside a secure session.
                    Console.WriteLine("device: login/logout outside a secure session refused");
                    break;
                case 0x43:
                case 0x44:
                case 0x45:
                    Console.WriteLine("device: secure key exchange refused (no signing key)");
                    break;
                default:
                    Console.WriteLine("device: system command 0x" + m.Command.ToString("X2") + " not handled");
                    break;
            }
        }

        private void AnswerRequest(Connection c, ushort command)
        {
            switch (command)
            {
                case 0x15:
                    // The version is sent as "part number,version".
                    c.Send(SystemInteractionCategory, 0x15, Encoding.ASCII.GetBytes(settings.PartNumber + "," + settings.SystemVersion));
                    break;
                case 0x16:
                    c.Send(SystemInteractionCategory, 0x16, Encoding.ASCII.GetBytes(settings.SerialNumber));
                    break;
                case 0x17:
                    // Five NUL-terminated items describing the active configuration.
                    c.Send(SystemInteractionCategory, 0x17, ConfigurationDetails().SelectMany(s => Encoding.ASCII.GetBytes(s).Concat(new byte[] { 0 })));
                    break;
                case 0x0D:
                    c.Send(SystemInteractionCategory, 0x0D, ProductIdBlock());
                    break;
                case 0x31:
                    c.Send(SystemInteractionCategory, 0x31, settings.CANBitRates.Select(r => (byte)(r == 250000 ? 1 : r == 500000 ? 2 : r == 1000000 ? 3 : 0)));
                    break;
                case 0x32:
                    c.Send(SystemInteractionCategory, 0x32, ByteStuffing.PrimitiveToLittleArray(settings.OperatingSeconds + (ulong)(DateTime.UtcNow - startTime).TotalSeconds));
                    break;
                case 0x33:
                    foreach (XElement module in settings.Modules)
                    {
                        c.Send(SystemInteractionCategory, 0x33, ModuleRecord(module));
                    }
                    c.Send(SystemInteractionCategory, 0x38, new byte[0]);
                    break;
                case 0x3F:
                    c.Send(SystemInteractionCategory, 0x3F, settings.Permissions);
                    break;
                case 0x40:
                    {
                        // User id, username (50 + NUL), display name (50 + NUL), permission table.
                        var data = new List<byte>(ByteStuffing.PrimitiveToLittleArray(settings.UserId));
                        data.AddRange(Fixed(settings.Username, 51));
                        data.AddRange(Fixed(settings.UserDisplayName, 51));
                        data.AddRange(settings.Permissions);
                        c.Send(SystemInteractionCategory, 0x40, data);
                        break;
                    }
                case 0x47:
                    c.Send(SystemInteractionCategory, 0x47, settings.PendingOperations.SelectMany(p => new[] { (byte)p.Item2, (byte)(p.Item1 - 1) }));
                    break;
                case 0x4A:
                    c.Send(SystemInteractionCategory, 0x4A, settings.MissingModules.SelectMany(p => new[] { (byte)(p.Item1 - 1), (byte)p.Item2 }));
                    break;
                case 0x4C:
                    c.Send(SystemInteractionCategory, 0x4C, new[] { settings.LicenceState }.Concat(Fixed(settings.LicenceUid, 36)));
                    break;
                case 0x4F:
                    c.Send(SystemInteractionCategory, 0x4F, settings.Features.SelectMany(f => ByteStuffing.PrimitiveToLittleArray(f.Item1).Concat(new[] { (byte)(f.Item2 ? 1 : 0) })));
                    break;
                case 0x43:
                    // The session would need a signing key this device does not hold, so the
                    // request goes unanswered (told once per link).
                    if (!c.State.ContainsKey("secureRefused"))
                    {
                        c.State["secureRefused"] = true;
                        Console.WriteLine("device: secure session request refused (no signing key)");
                    }
                    break;
                default:
                    Console.WriteLine("device: request 0x" + command.ToString("X2") + " not handled");
                    break;
            }
        }

        /// <summary>
        /// The 136-byte product ID block: fixed-width ASCII fields, with the software configuration
        /// index as a little-endian number in its 16 bytes.
        /// </summary>
        private List<byte> ProductIdBlock()
        {
            var data = new List<byte>();
            lock (stateLock)
            {
                for (int i = 0; i < productId.Length; i++)
                {
                    if (i == 9)
                    {
                        ulong index;
                        ulong.TryParse(productId[i], out index);
                        data.AddRange(ByteStuffing.PrimitiveToLittleArray(index));
                        data.AddRange(new byte[8]);
                    }
                    else
                    {
                        data.AddRange(Fixed(productId[i], DeviceSettings.ProductIdWidths[i]));
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Writes one product ID field: id (the field's index in the block), secret length, data
        /// length, secret (20), data (20). The secret must match the one the settings give; with
        /// none given, no write is accepted.
        /// </summary>
        private byte WriteProductData(List<byte> d)
        {
            if (d.Count != 43)
            {
                return ProductDataWriteFailed;
            }
            int id = d[0];
            string secret = Encoding.ASCII.GetString(d.GetRange(3, Math.Min((int)d[1], 20)).ToArray());
            byte[] value = d.GetRange(23, Math.Min((int)d[2], 20)).ToArray();
            if (settings.ProductIdWriteSecret == null || secret != settings.ProductIdWriteSecret)
            {
                Console.WriteLine("device: product data write refused (secret)");
                return ProductDataWriteFailed;
            }
            if (id >= productId.Length)
            {
                return ProductDataBadIdentifier;
            }
            lock (stateLock)
            {
                productId[id] = Encoding.ASCII.GetString(value);
            }
            Console.WriteLine("device: product data field " + DeviceSettings.ProductIdNames[id] + " written");
            return ProductDataWriteSucceeded;
        }

        /// <summary>
        /// A 3627-byte module identification record: bus (zero-based), address, known, can
        /// reprogram, flags, match index, software field count, software id (1785), component id
        /// (1785 and its NUL), J1939 name (8, little-endian) at 3578, title (41) at 3586.
        /// </summary>
        private static List<byte> ModuleRecord(XElement e)
        {
            var data = new List<byte>
            {
                (byte)(DeviceSettings.Int(e, "bus", 1) - 1),
                (byte)DeviceSettings.Int(e, "address", 0),
                (byte)DeviceSettings.Int(e, "known", 0),
                (byte)DeviceSettings.Int(e, "canReprogram", 0),
                (byte)DeviceSettings.Int(e, "flags", 0),
                (byte)DeviceSettings.Int(e, "matchIndex", 0),
                (byte)DeviceSettings.Int(e, "softwareFields", 0)
            };
            data.AddRange(Fixed(DeviceSettings.Str(e, "softwareId", ""), 1785));
            data.AddRange(Fixed(DeviceSettings.Str(e, "componentId", ""), 1786));
            data.AddRange(ByteStuffing.PrimitiveToLittleArray((ulong)DeviceSettings.Long(e, "name", 0)));
            data.AddRange(Fixed(DeviceSettings.Str(e, "title", ""), 41));
            return data;
        }

        /// <summary>
        /// Reprograms a module the settings list as reprogrammable: progress in 0x3D messages
        /// (address, zero-based bus, state, percentage) every 200 ms until complete or cancelled.
        /// </summary>
        private void StartModuleReprogram(Connection c, List<byte> d)
        {
            if (d.Count != 2)
            {
                return;
            }
            byte address = d[0];
            byte bus = d[1];
            XElement module = settings.Modules.FirstOrDefault(e => DeviceSettings.Int(e, "bus", 1) - 1 == bus && DeviceSettings.Int(e, "address", 0) == address);
            if (module == null || DeviceSettings.Int(module, "canReprogram", 0) != 1)
            {
                c.Send(SystemInteractionCategory, 0x3D, new byte[] { address, bus, ModuleProgrammingError, 0 });
                return;
            }
            string key = address + "/" + bus;
            lock (reprogramming)
            {
                reprogramming.Add(key);
            }
            new Thread(() =>
            {
                for (int pct = 0; pct <= 100; pct += 10)
                {
                    lock (reprogramming)
                    {
                        if (!reprogramming.Contains(key))
                        {
                            c.Send(SystemInteractionCategory, 0x3D, new byte[] { address, bus, ModuleProgrammingError, (byte)pct });
                            Console.WriteLine("device: module reprogram " + key + " cancelled");
                            return;
                        }
                    }
                    c.Send(SystemInteractionCategory, 0x3D, new byte[] { address, bus, pct == 100 ? ModuleProgrammingCompleted : ModuleProgramming, (byte)pct });
                    Thread.Sleep(200);
                }
                lock (reprogramming)
                {
                    reprogramming.Remove(key);
                }
            }) { IsBackground = true }.Start();
        }
    }
}
