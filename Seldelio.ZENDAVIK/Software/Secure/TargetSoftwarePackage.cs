namespace Seldelio.ZENDAVIK.Software.Secure {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml.Linq;
    using Seldelio.ZENDAVIK.Support.Types;

    /// <summary>
    /// A target software package opened through ArchivePackager: the signature is checked and
    /// the archive decrypted first, then the zip inside gives the configuration (package id, lock
    /// properties and the bootstrap and update sequences), the password hash and the version.
    /// </summary>
    public class TargetSoftwarePackage {

        #region Constants

        /// <summary>
        /// Names of the key files in the key store directory that OpenPackage derives the
        /// symmetric key from.
        /// </summary>
        public const string SECURE_SYMMETRIC_KEY_FILE = "secure_symmetric_key." + ArchivePackager.KEY_FILE_EXTENSION;
        public const string PROTECTING_KEY_FILE = "protecting_key." + ArchivePackager.KEY_FILE_EXTENSION;

        private const string CONFIGURATION_ENTRY = ".configuration";
        private const string PASSWORD_ENTRY = ".password";
        private const string VERSION_ENTRY = ".version";

        #endregion

        #region Types

        /// <summary>
        /// A package carrying a .password entry is password protected.
        /// </summary>
        public enum PackageSecurityTypes {
            None,
            PasswordProtected
        }

        /// <summary>
        /// The steps of one stage, in package order.
        /// </summary>
        public class UpdateSequence {

            public enum Stage {
                Bootstrap,
                Update
            }

            /// <summary>
            /// One step. A bootstrap step uses BootstrapAction, an update step UpdateAction; the
            /// other members apply as the action needs them.
            /// </summary>
            public class SequenceElement {

                public enum ActionBootstrap {
                    None,
                    Bootloader,
                    DeviceTree,
                    Kernel,
                    InitRAMFs,
                    Flash
                }

                public enum ActionUpdate {
                    None,
                    WaitForUpdateDevice,
                    ChangeDirectory,
                    Command,
                    FileTransfer,
                    PipeFile,
                    ResetToRun,
                    WaitForRunDevice
                }

                public ActionBootstrap BootstrapAction { get; set; }
                public ActionUpdate UpdateAction { get; set; }
                /// <summary>Share of the overall progress, in percent.</summary>
                public uint Percentage { get; set; }
                /// <summary>Milliseconds; 0 means the step's default.</summary>
                public uint Timeout { get; set; }
                /// <summary>Milliseconds to wait before a command is issued.</summary>
                public uint PreWaitTime { get; set; }
                public string LocalFile { get; set; }
                public uint PhysicalAddress { get; set; }
                public string Directory { get; set; }
                public string Command { get; set; }
                /// <summary>When this property is among the conditional properties, ConditionCommand is issued instead of Command.</summary>
                public string ConditionProperty { get; set; }
                public string ConditionCommand { get; set; }
                public bool IsCommandConditional { get { return !string.IsNullOrEmpty(ConditionProperty); } }
                public int ExpectedReturnCode { get; set; }
                public bool IgnoreReturnCode { get; set; }
                public string TargetDirectory { get; set; }
                public string TargetFileName { get; set; }

                public SequenceElement() {
                    LocalFile = string.Empty;
                    Directory = string.Empty;
                    Command = string.Empty;
                    ConditionProperty = string.Empty;
                    ConditionCommand = string.Empty;
                    TargetDirectory = string.Empty;
                    TargetFileName = string.Empty;
                }
            }
        }

        #endregion

        #region Member Variables

        private MemoryStream packageStream;
        private ZipArchive archive;
        private string passwordHash;
        private readonly Dictionary<UpdateSequence.Stage, List<UpdateSequence.SequenceElement>> sequences;
        /// <summary>
        /// ProductIdData member name to the values any one of which the target must carry.
        /// </summary>
        private readonly Dictionary<string, List<string>> lockProperties;

        #endregion

        #region Properties

        public PackageSecurityTypes PackageSecurity { get; set; }
        public string PackageId { get; set; }
        public string PackageVersion { get; set; }

        #endregion

        public TargetSoftwarePackage() {
            PackageSecurity = PackageSecurityTypes.None;
            PackageId = string.Empty;
            PackageVersion = string.Empty;
            passwordHash = string.Empty;
            sequences = new Dictionary<UpdateSequence.Stage, List<UpdateSequence.SequenceElement>>();
            lockProperties = new Dictionary<string, List<string>>();
        }

        #region Package open methods

        /// <summary>
        /// Verifies and decrypts the package with the key store's keys. False when the package
        /// or a key is missing, or the signature cannot be verified.
        /// </summary>
        public bool LoadSoftwarePackage(string fileName) {
            try {
                MemoryStream stream;
                int dataStart;
                if (ArchivePackager.OpenPackage(fileName, SECURE_SYMMETRIC_KEY_FILE, PROTECTING_KEY_FILE, out stream, out dataStart)) {
                    stream.Seek(dataStart, SeekOrigin.Begin);
                    return LoadPackageStream(stream);
                }
            } catch {
                // No key store, no signing key to verify with, or a package that does not decrypt.
            }
            return false;
        }

        /// <summary>
        /// Takes the decrypted zip that LoadSoftwarePackage got from the package.
        /// </summary>
        internal bool LoadPackageStream(MemoryStream stream) {
            UnloadPackage();
            packageStream = stream;
            return true;
        }

        /// <summary>
        /// Reads .configuration, .version and .password from the opened package. False when no
        /// package is open or its configuration is missing or unreadable.
        /// </summary>
        public bool LoadConfiguration() {
            if (packageStream == null) {
                return false;
            }
            try {
                packageStream.Seek(0, SeekOrigin.Begin);
                archive = new ZipArchive(packageStream, ZipArchiveMode.Read, true);
                string configuration = ReadEntryText(CONFIGURATION_ENTRY);
                if (configuration == null) {
                    return false;
                }
                XElement root = XDocument.Parse(configuration).Root;
                PackageId = (string)root.Attribute("Id") ?? string.Empty;

                lockProperties.Clear();
                XElement locks = root.Element("LockProperties");
                if (locks != null) {
                    foreach (XElement l in locks.Elements("LockProperty")) {
                        string name = (string)l.Attribute("Name");
                        if (!lockProperties.ContainsKey(name)) {
                            lockProperties[name] = new List<string>();
                        }
                        lockProperties[name].Add((string)l.Attribute("Value") ?? string.Empty);
                    }
                }

                sequences.Clear();
                foreach (UpdateSequence.Stage stage in Enum.GetValues(typeof(UpdateSequence.Stage))) {
                    sequences[stage] = new List<UpdateSequence.SequenceElement>();
                    XElement s = root.Element(stage.ToString());
                    if (s != null) {
                        foreach (XElement e in s.Elements("Element")) {
                            sequences[stage].Add(ParseElement(stage, e));
                        }
                    }
                }

                string version = ReadEntryText(VERSION_ENTRY);
                PackageVersion = version != null ? version.Trim() : string.Empty;

                string password = ReadEntryText(PASSWORD_ENTRY);
                if (password != null) {
                    PackageSecurity = PackageSecurityTypes.PasswordProtected;
                    passwordHash = password.Trim();
                } else {
                    PackageSecurity = PackageSecurityTypes.None;
                    passwordHash = string.Empty;
                }
                return true;
            } catch {
                return false;
            }
        }

        private static UpdateSequence.SequenceElement ParseElement(UpdateSequence.Stage stage, XElement e) {
            var element = new UpdateSequence.SequenceElement();
            string action = (string)e.Attribute("Action");
            if (stage == UpdateSequence.Stage.Bootstrap) {
                element.BootstrapAction = (UpdateSequence.SequenceElement.ActionBootstrap)Enum.Parse(typeof(UpdateSequence.SequenceElement.ActionBootstrap), action);
            } else {
                element.UpdateAction = (UpdateSequence.SequenceElement.ActionUpdate)Enum.Parse(typeof(UpdateSequence.SequenceElement.ActionUpdate), action);
            }
            element.Percentage = ParseUInt((string)e.Attribute("Percentage"));
            element.Timeout = ParseUInt((string)e.Attribute("Timeout"));
            element.PreWaitTime = ParseUInt((string)e.Attribute("PreWaitTime"));
            element.PhysicalAddress = ParseUInt((string)e.Attribute("PhysicalAddress"));
            element.LocalFile = (string)e.Attribute("LocalFile") ?? string.Empty;
            element.Directory = (string)e.Attribute("Directory") ?? string.Empty;
            element.Command = (string)e.Attribute("Command") ?? string.Empty;
            element.ConditionProperty = (string)e.Attribute("ConditionProperty") ?? string.Empty;
            element.ConditionCommand = (string)e.Attribute("ConditionCommand") ?? string.Empty;
            element.ExpectedReturnCode = (int?)e.Attribute("ExpectedReturnCode") ?? 0;
            element.IgnoreReturnCode = (bool?)e.Attribute("IgnoreReturnCode") ?? false;
            element.TargetDirectory = (string)e.Attribute("TargetDirectory") ?? string.Empty;
            element.TargetFileName = (string)e.Attribute("TargetFileName") ?? string.Empty;
            return element;
        }

        /// <summary>
        /// Decimal, or hexadecimal with a 0x prefix; a missing value is 0.
        /// </summary>
        private static uint ParseUInt(string s) {
            if (string.IsNullOrEmpty(s)) {
                return 0;
            }
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
                return uint.Parse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return uint.Parse(s, CultureInfo.InvariantCulture);
        }

        private string ReadEntryText(string name) {
            ZipArchiveEntry entry = archive.GetEntry(name);
            if (entry == null) {
                return null;
            }
            using (var reader = new StreamReader(entry.Open())) {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// A copy of the named file of the package, positioned at its start, or null when the
        /// package has no such file.
        /// </summary>
        public Stream FileFromPackage(string fileName, out long size) {
            size = 0;
            ZipArchiveEntry entry = archive != null ? archive.GetEntry(fileName) : null;
            if (entry == null) {
                return null;
            }
            var ms = new MemoryStream();
            using (Stream s = entry.Open()) {
                s.CopyTo(ms);
            }
            ms.Seek(0, SeekOrigin.Begin);
            size = ms.Length;
            return ms;
        }

        /// <summary>
        /// The names of the package's files, without its .configuration, .password and .version
        /// entries; empty when no package is open.
        /// </summary>
        public List<string> GetPackageFileNames() {
            if (archive == null) {
                return new List<string>();
            }
            return archive.Entries.Select(x => x.FullName)
                .Where(x => x != CONFIGURATION_ENTRY && x != PASSWORD_ENTRY && x != VERSION_ENTRY).ToList();
        }

        /// <summary>
        /// Returns the package stream to its start so the package can be read again.
        /// </summary>
        public void RewindPackageStream() {
            if (packageStream != null) {
                packageStream.Seek(0, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Releases the opened package. Safe to call when none is open.
        /// </summary>
        public void UnloadPackage() {
            if (archive != null) {
                archive.Dispose();
                archive = null;
            }
            if (packageStream != null) {
                packageStream.Dispose();
                packageStream = null;
            }
        }

        #endregion

        #region Package information

        public string GetPackageId() {
            return PackageId;
        }

        public string GetPackageVersionString() {
            return PackageVersion;
        }

        /// <summary>
        /// The steps of the stage, in package order; empty when the stage has none.
        /// </summary>
        public List<UpdateSequence.SequenceElement> GetUpdateSequence(UpdateSequence.Stage stage) {
            List<UpdateSequence.SequenceElement> sequence;
            if (sequences.TryGetValue(stage, out sequence)) {
                return sequence;
            }
            return new List<UpdateSequence.SequenceElement>();
        }

        /// <summary>
        /// True when the target carries, for every lock property of the package, one of the values
        /// the package allows. A package without lock properties suits any target.
        /// </summary>
        public bool ValidatePackageLockProperties(ProductIdData productIdData) {
            if (lockProperties.Count == 0) {
                return true;
            }
            if (productIdData == null) {
                return false;
            }
            foreach (KeyValuePair<string, List<string>> l in lockProperties) {
                object value = null;
                PropertyInfo p = typeof(ProductIdData).GetProperty(l.Key);
                FieldInfo f = typeof(ProductIdData).GetField(l.Key);
                if (p != null) {
                    value = p.GetValue(productIdData, null);
                } else if (f != null) {
                    value = f.GetValue(productIdData);
                }
                if (value == null || !l.Value.Contains(value.ToString())) {
                    return false;
                }
            }
            return true;
        }

        #endregion

        #region Password

        public string GetPasswordHash() {
            return passwordHash;
        }

        /// <summary>
        /// True when the package needs no password or the password matches its hash.
        /// </summary>
        public bool ValidatePackagePassword(string password) {
            if (PackageSecurity == PackageSecurityTypes.None) {
                return true;
            }
            return password != null && HashPassword(password) == passwordHash;
        }

        private static string HashPassword(string password) {
            using (var sha = SHA256.Create()) {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
            }
        }

        #endregion
    }
}
