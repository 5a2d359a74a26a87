// Stand-in for the ZENDAVIK adapter device: its identity and records, read from the settings file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Seldelio.ZENDAVIK.Stubs.Device
{
    /// <summary>
    /// What the device is and holds, from an XML settings file (see sample-settings.xml). Bus
    /// numbers are 1-based, as TargetCANBus numbers them; the wire carries them zero-based.
    /// </summary>
    public class DeviceSettings
    {
        public int Port = 5500;
        public string StoreDirectory;
        public bool DataLinkAdapter;
        public int OperatingMode = 1;

        public string SerialNumber = "";
        public string PartNumber = "";
        public string SystemVersion = "";
        public ulong OperatingSeconds;

        /// <summary>
        /// Product ID fields in wire order, each with its fixed width (0x0D reply).
        /// </summary>
        public static readonly string[] ProductIdNames = { "memoryFormat", "pcbaSapNumber", "pcbaSerialNumber", "pcbaVariant", "pcbaDate", "finalSapNumber", "finalSerialNumber", "finalVariant", "finalDate", "softwareConfigIndex", "extendedFieldAreaFormat" };
        public static readonly int[] ProductIdWidths = { 12, 8, 16, 16, 8, 8, 16, 16, 8, 16, 12 };
        public string[] ProductId = new string[11];
        public string ProductIdWriteSecret;

        public int[] CANBitRates = new int[0];
        public List<byte[]> Errors = new List<byte[]>();
        public byte LicenceState;
        public string LicenceUid = "";
        public List<Tuple<int, bool>> Features = new List<Tuple<int, bool>>();
        public List<XElement> Modules = new List<XElement>();
        public List<Tuple<int, int>> MissingModules = new List<Tuple<int, int>>();
        public List<Tuple<int, int>> PendingOperations = new List<Tuple<int, int>>();

        public int UserId;
        public string Username = "";
        public string UserDisplayName = "";
        public byte[] Permissions = new byte[0];

        public string ConfigurationPath = "";
        public string ConfigurationStagingPath = "";
        public string ConfigurationFormatNumber = "";
        public string ConfigurationSource;

        public List<XElement> Events = new List<XElement>();
        public List<XElement> Faults = new List<XElement>();
        public string CANLogPath = "";
        public byte CANLogFlashHealth;
        public List<Tuple<string, string>> CANLogFiles = new List<Tuple<string, string>>();

        /// <summary>
        /// Reads the file. Relative source file names are taken from the settings file's folder.
        /// </summary>
        public static DeviceSettings Load(string path)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            XElement root = XDocument.Load(path).Root;
            var s = new DeviceSettings();

            s.Port = Int(root, "port", s.Port);
            s.StoreDirectory = Str(root, "store", Path.Combine(Path.GetTempPath(), "zendavik-device"));
            s.DataLinkAdapter = Str(root, "dataLinkAdapter", "false") == "true";
            s.OperatingMode = Int(root, "operatingMode", s.OperatingMode);

            XElement id = root.Element("Identity") ?? new XElement("Identity");
            s.SerialNumber = Str(id, "serialNumber", "");
            s.PartNumber = Str(id, "partNumber", "");
            s.SystemVersion = Str(id, "systemVersion", "");
            s.OperatingSeconds = ulong.Parse(Str(id, "operatingSeconds", "0"));

            XElement pid = root.Element("ProductId") ?? new XElement("ProductId");
            for (int i = 0; i < ProductIdNames.Length; i++)
            {
                s.ProductId[i] = Str(pid, ProductIdNames[i], i == 9 ? "0" : "");
            }
            s.ProductIdWriteSecret = Str(pid, "writeSecret", null);

            string rates = (string)root.Element("CANBitRates") ?? "";
            s.CANBitRates = rates.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(r => int.Parse(r.Trim())).ToArray();

            s.Errors = Children(root, "Errors").Select(e => new[] { (byte)Int(e, "root", 0), (byte)Int(e, "specific", 0), (byte)Int(e, "severity", 0) }).ToList();

            XElement lic = root.Element("Licence") ?? new XElement("Licence");
            s.LicenceState = (byte)Int(lic, "state", 0);
            s.LicenceUid = Str(lic, "uid", "");

            s.Features = Children(root, "Features").Select(e => Tuple.Create(Int(e, "id", 0), Str(e, "enabled", "false") == "true")).ToList();
            s.Modules = Children(root, "Modules").ToList();
            s.MissingModules = Children(root, "MissingModules").Select(e => Tuple.Create(Int(e, "bus", 1), Int(e, "address", 0))).ToList();
            s.PendingOperations = Children(root, "PendingOperations").Select(e => Tuple.Create(Int(e, "bus", 1), Int(e, "address", 0))).ToList();

            XElement user = root.Element("User");
            if (user != null)
            {
                s.UserId = Int(user, "id", 0);
                s.Username = Str(user, "username", "");
                s.UserDisplayName = Str(user, "displayName", "");
                s.Permissions = Hex(Str(user, "permissions", ""));
            }

            XElement cfg = root.Element("Configuration") ?? new XElement("Configuration");
            s.ConfigurationPath = Str(cfg, "path", "");
            s.ConfigurationStagingPath = Str(cfg, "stagingPath", "");
            s.ConfigurationFormatNumber = Str(cfg, "formatNumber", "");
            string source = Str(cfg, "source", null);
            s.ConfigurationSource = source == null ? null : Path.Combine(dir, source);

            s.Events = Children(root, "EventLog").ToList();
            s.Faults = Children(root, "FaultLog").ToList();

            XElement can = root.Element("CANLog") ?? new XElement("CANLog");
            s.CANLogPath = Str(can, "path", "");
            s.CANLogFlashHealth = (byte)Int(can, "flashHealth", 0);
            s.CANLogFiles = can.Elements("File").Select(e => Tuple.Create(Str(e, "name", ""), Path.Combine(dir, Str(e, "source", "")))).ToList();
            return s;
        }

        /// <summary>
        /// An attribute as text, or the default when absent.
        /// </summary>
        public static string Str(XElement e, string name, string def)
        {
            XAttribute a = e.Attribute(name);
            return a == null ? def : a.Value;
        }

        /// <summary>
        /// An attribute as a number (decimal, or hex with 0x), or the default when absent.
        /// </summary>
        public static int Int(XElement e, string name, int def)
        {
            return (int)Long(e, name, def);
        }

        public static long Long(XElement e, string name, long def)
        {
            string v = Str(e, name, null);
            if (v == null)
            {
                return def;
            }
            return v.StartsWith("0x") ? long.Parse(v.Substring(2), NumberStyles.HexNumber) : long.Parse(v);
        }

        /// <summary>
        /// Bytes written as hex digits (spaces allowed).
        /// </summary>
        public static byte[] Hex(string text)
        {
            text = text.Replace(" ", "");
            var bytes = new byte[text.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        private static IEnumerable<XElement> Children(XElement root, string name)
        {
            XElement e = root.Element(name);
            return e == null ? Enumerable.Empty<XElement>() : e.Elements();
        }
    }
}
