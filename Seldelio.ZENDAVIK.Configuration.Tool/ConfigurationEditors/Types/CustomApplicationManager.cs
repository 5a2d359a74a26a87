/*
 * Keeps a list of custom applications and programming plugins, each holding a program image, its
 * signer metadata and audit fields, and loads entries from signed .pvsgapp files. LoadFile checks
 * the extension. LoadSignedApplicationFile then reads the embedded certificate, checks its chain
 * against two bundled CA certificates, verifies an RSA/SHA1 signature over the rest of the file,
 * parses the metadata block and copies the remaining bytes into Data. Metadata is filled first
 * from the parsed block and then from the signing certificate, and its IsValid test drives
 * Version, BuildDateString, Check and DataValidated. The manager adds, finds, removes and checks
 * entries by Uid, and builds a remote path per Uid.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.Configuration.Tool.Windows;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.WPF.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;
using P = Seldelio.ZENDAVIK.Support.CustomApplicationTypes.Metadata;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    public class CustomApplicationManager
    {
        /// <summary>
        /// Entries of both core types live together here and are told apart by their Type; most
        /// members below lock on this list object before reading or changing it.
        /// </summary>
        public List<CustomApplication> CustomApps;

        /// <summary>
        /// One entry: the program bytes in Data, an MD5 of them, file metadata and audit fields.
        /// The XmlIgnore and XmlElement attributes decide which members reach the project file, and
        /// the program travels as DataBinary.
        /// </summary>
        public class CustomApplication : INotifyPropertyChanged
        {
            /// <summary>
            /// 5242880 is 5 × 1024 × 1024 bytes, which FileSizeToString prints as 5 MiB.
            /// </summary>
            public const int VirtualEEPROMAllocationSize = 5242880;

            /// <summary>
            /// Identifies the entry in every manager lookup and in BuildRemotePath; the constructor
            /// assigns a fresh one, and AddApplication or UpdateFrom may overwrite it.
            /// </summary>
            public Guid Uid;

            /// <summary>
            /// The MD5 checksum of the data contained in the data field
            /// </summary>
            public byte[] DataIntegrityCheck;

            /// <summary>
            /// A memorystream which contains the software for this custom application
            /// </summary>
            [XmlIgnore]
            public MemoryStream Data;
            /// <summary>
            /// Data as stored in the project file.
            /// </summary>
            [XmlElement("Data")]
            public byte[] DataBinary
            {
                // ToArray copies the whole stream whatever its current position, so a stream left
                // at its end after a copy still serialises in full; a null Data yields null.
                get { return Data != null ? Data.ToArray() : null; }
                // A null value still yields an empty stream rather than a null Data.
                set { Data = value != null ? new MemoryStream(value) : new MemoryStream(); }
            }


            #region Support Methods
            
            public string Name { get; set; }

            public string OriginalFileName { get; set; }
            /// <summary>
            /// LoadFile sets Standard for every .pvsgapp it tries, before it knows whether loading
            /// succeeds; NotAuthorised is the default value of a new entry.
            /// </summary>
            public enum AuthorisationLevel
            {
                NotAuthorised,
                Standard
            }
            public AuthorisationLevel AuthLevel { get; set; }

            public string AddedBy { get; set; }
            /// <summary>
            /// AddedOn and EditedOn hold DateTime ticks, which AddedOnSummary turns back into
            /// dates.
            /// </summary>
            public long AddedOn { get; set; }

            public string EditedBy { get; set; }
            public long EditedOn { get; set; }
            public string Description { get; set; }
            /// <summary>
            /// Local mirror of the metadata's core type; MetadataTypeToCoreType maps between them
            /// and falls back to Unknown.
            /// </summary>
            public enum CoreType
            {
                Unknown,
                CustomApplication,
                ProgrammingPlugin
            }

            /// <summary>
            /// Created in the constructor, so it is non-null on a new entry; LoadFile clears it,
            /// and a successful load refills it.
            /// </summary>
            public Metadata ApplicationMetadata { get; set; }

            /// <summary>
            /// Display copy of the application's descriptive metadata plus the signer details. The
            /// fields and auto-properties raise no change events themselves, so every bulk setter
            /// ends with UpdateAll.
            /// </summary>
            public class Metadata : INotifyPropertyChanged
            {
                public string Name { get; set; }
                public string Description { get; set; }
                /// <summary>
                /// Combined by Version as vMajor.Minor.Build.Issue, e.g. 2, 1, 0 and 7 give
                /// v2.1.0.7.
                /// </summary>
                public int VersionMajor;
                public int VersionMinor;
                public int VersionBuild;
                public int VersionIssue;
                /// <summary>
                /// Binary DateTime form, as decoded by DateTime.FromBinary in BuildDateString;
                /// Clear sets it to 0.
                /// </summary>
                public long BuildDate;
                public string SignedBy { get; set; }
                public string AuthorisedBy { get; set; }
                public string CertificateSerialNumber { get; set; }
                public string CertificateThumbprint { get; set; }

                [XmlIgnore]
                internal bool IsValid
                {
                    // True when both signer strings are non-empty, which only FromExisting or
                    // FromSigningCertificate set; Version and BuildDateString return empty strings
                    // until then.
                    get { return !string.IsNullOrEmpty(SignedBy) && !string.IsNullOrEmpty(AuthorisedBy); }
                }
                [XmlIgnore]
                public string Version
                {
                    get
                    {
                        if (IsValid)
                        {
                            return String.Format("v{0}.{1}.{2}.{3}", VersionMajor, VersionMinor, VersionBuild, VersionIssue);
                        }
                        return String.Empty;
                    }
                }
                [XmlIgnore]
                public string BuildDateString
                {
                    get
                    {
                        string ret;
                        if (IsValid)
                        {
                            try
                            {
                                // FromBinary throws on values it cannot decode, so a malformed
                                // build date becomes a message instead of an exception in the
                                // binding.
                                DateTime d = DateTime.FromBinary(BuildDate);
                                ret = d.ToLongDateString();
                            }
                            catch
                            {
                                ret = "Build date could not be determined.";
                            }
                        }
                        else
                        {
                            return string.Empty;
                        }
                        return ret;
                    }
                }
                /// <summary>
                /// Lets bindings refresh after fields have been assigned directly.
                /// </summary>
                public void UpdateAll()
                { OnPropertyChanged(""); }
                /// <summary>
                /// Copies every field, signer details included, then notifies once; UpdateFrom uses
                /// it.
                /// </summary>
                public void FromExisting(Metadata m)
                {
                    Name = m.Name;
                    Description = m.Description;
                    VersionMajor = m.VersionMajor;
                    VersionMinor = m.VersionMinor;
                    VersionBuild = m.VersionBuild;
                    VersionIssue = m.VersionIssue;
                    SignedBy = m.SignedBy;
                    AuthorisedBy = m.AuthorisedBy;
                    BuildDate = m.BuildDate;
                    CertificateSerialNumber = m.CertificateSerialNumber;
                    CertificateThumbprint = m.CertificateThumbprint;

                    UpdateAll();
                }
                /// <summary>
                /// Takes only the descriptive and version fields from the parsed file metadata; the
                /// signer fields come afterwards from FromSigningCertificate.
                /// </summary>
                public void FromCoreMetadata(P m)
                {
                    Name = m.Name;
                    Description = m.Description;
                    VersionMajor = m.VersionMajor;
                    VersionMinor = m.VersionMinor;
                    VersionBuild = m.VersionBuild;
                    VersionIssue = m.VersionIssue;
                    BuildDate = m.BuildDate;

                    UpdateAll();
                }
                /// <summary>
                /// Empties all fields so IsValid turns false; LoadFile calls this before any load
                /// attempt, so a failed load leaves blank metadata.
                /// </summary>
                public void Clear()
                {
                    Name = string.Empty;
                    Description = string.Empty;
                    VersionMajor = 0;
                    VersionMinor = 0;
                    VersionBuild = 0;
                    VersionIssue = 0;
                    SignedBy = string.Empty;
                    AuthorisedBy = string.Empty;
                    BuildDate = 0;
                    CertificateSerialNumber = string.Empty;
                    CertificateThumbprint = string.Empty;

                    UpdateAll();
                }
                /// <summary>
                /// Splits a distinguished name into attribute pairs, e.g. "CN=Signer, O=Org,
                /// OU=Unit" gives CN→Signer, O→Org and OU→Unit after leading spaces are trimmed. A
                /// repeated attribute makes Add throw, and a part without '=' makes the index
                /// throw; both exceptions reach the caller.
                /// </summary>
                private Dictionary<string, string> ProcessCertificateFields(string root)
                {
                    Dictionary<string, string> ret = new Dictionary<string, string>();

                    foreach (string field in root.Split(','))
                    {
                        string[] key_value = field.TrimStart(' ').Split('=');
                        ret.Add(key_value[0], key_value[1]);
                    }

                    return ret;
                }
                /// <summary>
                /// Fills AuthorisedBy from the issuer and SignedBy from the subject. Each tries CN,
                /// O and OU, then CN and O, then CN alone, and finally a fixed message. E.g. an
                /// issuer without OU fails the first attempt with a missing key and yields "CA of
                /// Org" on the second.
                /// </summary>
                public void FromSigningCertificate(X509Certificate2 cert)
                {
                    try
                    {
                        Dictionary<string, string> issuerfields = ProcessCertificateFields(cert.IssuerName.Name);
                        AuthorisedBy = String.Format("{0} of {1}, {2}", issuerfields["CN"], issuerfields["O"], issuerfields["OU"]);
                    }
                    catch
                    {
                        try
                        {
                            Dictionary<string, string> issuerfields = ProcessCertificateFields(cert.IssuerName.Name);
                            AuthorisedBy = String.Format("{0} of {1}", issuerfields["CN"], issuerfields["O"]);
                        }
                        catch
                        {
                            try
                            {
                                Dictionary<string, string> issuerfields = ProcessCertificateFields(cert.IssuerName.Name);
                                AuthorisedBy = String.Format("{0}", issuerfields["CN"]);
                            }
                            catch
                            {
                                AuthorisedBy = "Metadata could not be read";
                            }
                        }
                    }

                    try
                    {
                        Dictionary<string, string> subjfields = ProcessCertificateFields(cert.SubjectName.Name);
                        SignedBy = String.Format("{0} of {1}, {2}", subjfields["CN"], subjfields["O"], subjfields["OU"]);
                    }
                    catch
                    {
                        try
                        {
                            Dictionary<string, string> subjfields = ProcessCertificateFields(cert.SubjectName.Name);
                            SignedBy = String.Format("{0} of {1}", subjfields["CN"], subjfields["O"]);
                        }
                        catch
                        {
                            try
                            {
                                Dictionary<string, string> subjfields = ProcessCertificateFields(cert.SubjectName.Name);
                                SignedBy = String.Format("{0}", subjfields["CN"]);
                            }
                            catch
                            {
                                SignedBy = "Metadata could not be read";
                            }
                        }
                    }

                    // If reading the serial number or thumbprint fails, the earlier values stay in
                    // place.
                    try
                    {
                        CertificateSerialNumber = cert.SerialNumber;
                        CertificateThumbprint = cert.Thumbprint;
                    }
                    catch { }
                    UpdateAll();
                }
                #region INotifyPropertyChanged
                public event PropertyChangedEventHandler PropertyChanged;
                /// <summary>
                /// Assigns and notifies only when the value differs under the default equality
                /// comparer, and returns whether it changed.
                /// </summary>
                protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
                {
                    if (!EqualityComparer<T>.Default.Equals(field, value))
                    {
                        field = value;
                        OnPropertyChanged(propertyName);
                        return true;
                    }
                    return false;
                }
                protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
                {
                    // Copying the handler first means a listener removed by another thread between
                    // the check and the call cannot cause a null invocation.
                    PropertyChangedEventHandler handler = PropertyChanged;
                    if (handler != null)
                        handler(this, new PropertyChangedEventArgs(caller));
                }
                #endregion
            }
            #endregion
            #region Redundant
            [XmlIgnore]
            public bool DataValidated
            {
                // Same test as Metadata.IsValid, read through ApplicationMetadata; LoadFile raises
                // a change for this name on every path.
                get { return !string.IsNullOrEmpty(ApplicationMetadata.SignedBy) && !string.IsNullOrEmpty(ApplicationMetadata.AuthorisedBy); }
            }
            [XmlIgnore]
            public bool HasData { get { return Data != null && Data.Length > 0; } }
            #endregion
            #region Events
            public delegate void ItemDeletingDelegate(CustomApplication s);
            /// <summary>
            /// Static, so one subscription hears edits and delete requests from every entry; the
            /// sender is passed as the argument.
            /// </summary>
            public static event ItemDeletingDelegate ItemDeleting;
            public delegate void ItemEditedDelegate(CustomApplication s);
            public static event ItemEditedDelegate ItemEdited;
            #endregion
            #region Construction
            /// <summary>
            /// A new entry starts with an empty program, a zero-filled 16-byte checksum (the size
            /// of an MD5 digest), the current local time as ticks and the logged-in user name as
            /// creator.
            /// </summary>
            public CustomApplication()
            {
                Uid = Guid.NewGuid();
                Data = new MemoryStream();
                AddedOn = DateTime.Now.Ticks;
                AddedBy = Environment.UserName;
                DataIntegrityCheck = new byte[16];
                ApplicationMetadata = new Metadata();
            }
            #endregion
            #region General
            /// <summary>
            /// Builds text such as "Added by user on &lt;long date&gt; @ &lt;long time&gt;" from
            /// the stored ticks, and appends the edit part only when EditedBy is non-empty.
            /// </summary>
            public string AddedOnSummary
            {
                get
                {
                    StringBuilder ret = new StringBuilder();
                    ret.Append("Added by " + AddedBy);
                    ret.Append(" on ");
                    DateTime d = new DateTime(AddedOn);
                    ret.Append(d.ToLongDateString());
                    ret.Append(" @ ");
                    ret.Append(d.ToLongTimeString());
                    if (!String.IsNullOrEmpty(EditedBy))
                    {
                        ret.Append(". Last edited by " + EditedBy);
                        ret.Append(" on ");
                        d = new DateTime(EditedOn);
                        ret.Append(d.ToLongDateString());
                        ret.Append(" @ ");
                        ret.Append(d.ToLongTimeString());
                    }
                    return ret.ToString();
                }
            }
            /// <summary>
            /// Picks the largest binary unit the value reaches and rounds to two places: 1536 gives
            /// 1.5 KiB, 1048576 gives 1 MiB, and 512 stays as "512 Bytes" unrounded.
            /// </summary>
            public static string FileSizeToString(double bytes)
            {
                if (bytes >= Math.Pow(1024, 3))
                {
                    return Math.Round((bytes / Math.Pow(1024, 3)), 2) + " GiB";
                }
                else if (bytes >= Math.Pow(1024, 2))
                {
                    return Math.Round((bytes / Math.Pow(1024, 2)), 2) + " MiB";
                }
                else if (bytes >= Math.Pow(1024, 1))
                {
                    return Math.Round((bytes / Math.Pow(1024, 1)), 2) + " KiB";
                }
                else
                {
                    return bytes + " Bytes";
                }
            }
            [XmlIgnore]
            public string ContentSize
            {
                // Reads Data.Length directly, so Data must be non-null here.
                get { return FileSizeToString(Data.Length); }
            }
            [XmlIgnore]
            public bool IsInError { get; set; }
            [XmlIgnore]
            public Visibility ErrorIconVisibility
            {
                get { if (IsInError == false) { return Visibility.Collapsed; } else { return Visibility.Visible; } }
            }
            public CoreType Type { get; set; }
            #endregion
            #region Loading
            /// <summary>
            /// Outcome of LoadFile; GeneralError also covers files too short for their declared
            /// certificate and any exception during loading.
            /// </summary>
            public enum FileLoadResult
            {
                Success,
                SigningError,
                IncorrectType,
                BadFileExtension,
                GeneralError,
                StructureError,
                BadCertificateChain
            }
            /// <summary>
            /// Values other than the two known kinds map to Unknown.
            /// </summary>
            private CoreType MetadataTypeToCoreType(P.CoreType type)
                {
                CoreType ret = CoreType.Unknown;
                switch (type)
                {
                    case P.CoreType.CustomApplication:
                        ret = CoreType.CustomApplication;
                        break;
                    case P.CoreType.ProgrammingPlugin:
                        ret = CoreType.ProgrammingPlugin;
                        break;
                }
                return ret;
            }
            /// <summary>
            /// Accepts the certificate only if it chains to the two bundled CA certificates in
            /// order: the leaf, then the first extra-store certificate, then the second.
            /// </summary>
            private bool ValidateCertificateChain(X509Certificate2 cert)
            {

                X509Chain ch = new X509Chain();
                // Both CA certificates come from base64 resources and are offered only through
                // ExtraStore, not through the machine trust store.
                ch.ChainPolicy.ExtraStore.Add(new X509Certificate2(Convert.FromBase64String(Support.Resources.DataStore.PvsgCustomAppCaCert)));
                ch.ChainPolicy.ExtraStore.Add(new X509Certificate2(Convert.FromBase64String(Support.Resources.DataStore.PvsgRootCaCert)));
                // Revocation is not checked, and expiry and key-usage problems are ignored, so the
                // decision rests on chain shape and thumbprints.
                ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                ch.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid | X509VerificationFlags.IgnoreWrongUsage;
                ch.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                ch.Build(cert);

                // The root is supplied only through ExtraStore, so Build can report UntrustedRoot.
                // That status and NotTimeValid are tolerated, and any other status rejects the
                // certificate.
                List<X509ChainStatusFlags> TestStatus = new List<X509ChainStatusFlags>
                {
                    X509ChainStatusFlags.UntrustedRoot,
                    X509ChainStatusFlags.NotTimeValid
                };
                for (int i = 0; i < ch.ChainStatus.Length; i++)
                {
                    if (TestStatus.Contains(ch.ChainStatus.ElementAt(i).Status) == false) { return false; }
                }

                // With two extra certificates the chain must have exactly three elements; a longer
                // or shorter chain fails.
                if (ch.ChainElements.Count != ch.ChainPolicy.ExtraStore.Count + 1) { return false; }

                // Element 0 is the leaf, and element i must match ExtraStore[i-1] by thumbprint,
                // e.g. element 1 against index 0 and element 2 against index 1.
                for (int i = 1; i < ch.ChainElements.Count; i++)
                {
                    if (ch.ChainElements[i].Certificate.Thumbprint != ch.ChainPolicy.ExtraStore[i - 1].Thumbprint)
                    {
                        return false;
                    }
                }
                return true;
            }
            /// <summary>
            /// Expected layout: a 4-byte length N, N bytes of certificate, a 256-byte signature,
            /// then a payload made of a 4-byte metadata length M, M bytes of metadata and the
            /// program bytes. The signature covers the whole payload. Data, DataIntegrityCheck and
            /// the metadata are replaced only on the Success path.
            /// </summary>
            private FileLoadResult LoadSignedApplicationFile(string path, CoreType type)
            {
                try
                {
                    using (FileStream fs = File.OpenRead(path))
                    {
                        byte[] tmp = new byte[4];

                        fs.Read(tmp, 0, tmp.Length);

                        // The first four bytes give the certificate length, read as a uint.
                        int filesize = (int)ByteStuffing.LittleArrayToPrimitive(tmp, typeof(uint));

                        // A file shorter than the 4 header bytes plus the declared certificate
                        // length skips every branch and ends as GeneralError.
                        if (fs.Length >= (tmp.Length + filesize))
                        {
                            //load the certificate

                            byte[] cert_raw = new byte[filesize];
                            // 256 bytes is the signature length for a 2048-bit RSA key.
                            byte[] signature = new byte[256];

                            fs.Read(cert_raw, 0, filesize);
                            fs.Read(signature, 0, signature.Length);

                            X509Certificate2 cert = new X509Certificate2(cert_raw);

                            //validate the certificate chain

                            if (ValidateCertificateChain(cert))
                            {
                                //validate the signature

                                using (MemoryStream m = new MemoryStream())
                                {
                                    // Everything after the signature is copied into memory so it
                                    // can be hashed and then read again for parsing.
                                    int read = 0;
                                    do
                                    {
                                        byte[] buffer = new byte[1024];
                                        read = fs.Read(buffer, 0, buffer.Length);
                                        m.Write(buffer, 0, read);
                                    } while (read > 0);

                                    m.Seek(0, SeekOrigin.Begin);

                                    // The payload is hashed with SHA1 and checked against the
                                    // signature with the certificate's public key, which the cast
                                    // requires to be RSA.
                                    HashAlgorithm hash = (HashAlgorithm)CryptoConfig.CreateFromName("SHA1");
                                    RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)cert.PublicKey.Key;
                                    if (rsa.VerifyData(hash.ComputeHash(m), "SHA1", signature))
                                    {
                                        m.Seek(0, SeekOrigin.Begin);

                                        //Grab the metadata and perform the boundary checks to locate the program

                                        byte[] metadata_length_raw = new byte[4];
                                        m.Read(metadata_length_raw, 0, metadata_length_raw.Length);
                                        int metadata_length = (int)ByteStuffing.LittleArrayToPrimitive(metadata_length_raw, typeof(uint));

                                        // Rejects a metadata length that runs past the payload,
                                        // e.g. M = 500 with a 300-byte payload gives
                                        // StructureError.
                                        if (m.Length >= (metadata_length_raw.Length + metadata_length))
                                        {
                                            //Load the metadata

                                            byte[] metadata_serialized = new byte[metadata_length];
                                            m.Read(metadata_serialized, 0, metadata_length);

                                            P metadata = new P();
                                            P.Deserialise(metadata_serialized, ref metadata);

                                            //confirm the type of application - then load the program into memory if all clear

                                            if (MetadataTypeToCoreType(metadata.Type) == type)
                                            {
                                                // Reached only when the file's kind matches the
                                                // requested type; a plugin offered as a custom
                                                // application returns IncorrectType and loads
                                                // nothing. The program is whatever follows the
                                                // metadata block, copied from m's current position.
                                                Data = new MemoryStream();

                                                int read2 = 0;
                                                do
                                                {
                                                    byte[] buffer = new byte[1024];
                                                    read2 = m.Read(buffer, 0, buffer.Length);
                                                    Data.Write(buffer, 0, read2);
                                                } while (read2 > 0);

                                                Data.Seek(0, SeekOrigin.Begin);

                                                //calculate the MD5 of the program data

                                                DataIntegrityCheck = MD5Provider.HashStream(Data);

                                                // Descriptive fields come first and signer fields
                                                // second, so IsValid can become true only at this
                                                // step.
                                                ApplicationMetadata.FromCoreMetadata(metadata);
                                                ApplicationMetadata.FromSigningCertificate(cert);

                                                //the file has been successfully loaded
                                                return FileLoadResult.Success;
                                            }
                                            else
                                            {
                                                return FileLoadResult.IncorrectType;
                                            }
                                        }
                                        else
                                        {
                                            //structural error in file
                                            return FileLoadResult.StructureError;
                                        }
                                    }
                                    else
                                    {
                                        //Signing error
                                        return FileLoadResult.SigningError;
                                    }
                                }
                            }
                            else
                            {
                                return FileLoadResult.BadCertificateChain;
                            }
                        }
                    }
                }
                catch { }
                
                // Reached after any exception, such as an unreadable certificate or a failed cast,
                // and after the short-file case.
                return FileLoadResult.GeneralError;
            }
            /// <summary>
            /// Clears the metadata first and accepts only the exact, case-sensitive .pvsgapp
            /// extension. DataValidated is raised on every path, so bindings refresh whatever the
            /// outcome.
            /// </summary>
            public FileLoadResult LoadFile(string path, CoreType type)
            {
                ApplicationMetadata.Clear();

                try
                {
                    string extension = Path.GetExtension(path);
                    switch (extension)
                    {
                        case ".pvsgapp":
                            AuthLevel = AuthorisationLevel.Standard;
                            FileLoadResult ret = LoadSignedApplicationFile(path, type);
                            OnPropertyChanged("DataValidated");
                            return ret;
                        default:
                            OnPropertyChanged("DataValidated");
                            return FileLoadResult.BadFileExtension;
                    }
                }
                catch
                {
                    OnPropertyChanged("DataValidated");
                    return FileLoadResult.GeneralError;
                }
            }
            #endregion

            /// <summary>
            /// Copies identity, audit and authorisation fields and metadata from c. With copyData
            /// the program is deep-copied into a new stream and both streams are rewound; without
            /// it Data keeps its current contents.
            /// </summary>
            public void UpdateFrom(CustomApplication c, bool copyData = true)
            {
                Name = c.Name;
                Uid = c.Uid;
                Description = c.Description;
                EditedBy = c.EditedBy;
                EditedOn = c.EditedOn;
                AddedBy = c.AddedBy;
                AddedOn = c.AddedOn;
                OriginalFileName = c.OriginalFileName;
                AuthLevel = c.AuthLevel;
                
                DataIntegrityCheck = new byte[16];
                ApplicationMetadata.FromExisting(c.ApplicationMetadata);
                
                // c.DataIntegrityCheck must hold at least 16 bytes or Array.Copy throws; the fresh
                // array keeps this entry from sharing c's buffer.
                Array.Copy(c.DataIntegrityCheck, DataIntegrityCheck, 16);

                if (copyData)
                {
                    if (c.Data != null)
                    {
                        Data = new MemoryStream();
                        c.Data.Seek(0, SeekOrigin.Begin);
                        c.Data.CopyTo(Data);
                        c.Data.Seek(0, SeekOrigin.Begin);
                        Data.Seek(0, SeekOrigin.Begin);
                    }
                }
            }
            /// <summary>
            /// Fails on a missing or empty program or on metadata without signer details, and
            /// records the result in IsInError for the error icon.
            /// </summary>
            public bool Check()
            {
                if (Data == null || Data.Length == 0 || ApplicationMetadata.IsValid == false)
                {
                    IsInError = true;
                    return false;
                }
                else
                {
                    IsInError = false;
                    return true;
                }
            }
            /// <summary>
            /// Does nothing below the Edit unlock level. Otherwise it opens the editor modally,
            /// marks the data changed only if the window reports an edit, and raises ItemEdited
            /// after the window closes either way.
            /// </summary>
            private void EditItemDo()
            {
                if (DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit)
                {
                    EditCustomApplicationWindow editCustomApplicationWindow = new EditCustomApplicationWindow(this, Type);
                    editCustomApplicationWindow.ShowDialog();

                    if (editCustomApplicationWindow.IsEdited)
                    {
                        DataManager.OnDataItemEdited();
                    }
                    ItemEdited?.Invoke(this);
                }
            }
            /// <summary>
            /// After confirmation, marks the data changed and raises ItemDeleting; this method does
            /// not remove the entry itself.
            /// </summary>
            private void DeleteItemDo()
            {
                if (DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit)
                {
                    if (PMsgBox.Show("Are you sure you wish to delete this item?\n\nWarning: Any virtual EEPROM data allocated to this custom application will be removed from the PVSG if this Custom Application is removed from the configuration. If you wish to update the Custom Application and keep the virtual EEPROM data intact, simply edit the entry as opposed to removing it.", "Delete Item", PMsgBox.Icon.FunctionError, PMsgBox.Buttons.YesNo) == PMsgBox.DialogResult.Yes)
                    {
                        DataManager.OnDataItemEdited();
                        
                        ItemDeleting?.Invoke(this);
                    }
                }
            }
            private ICommand editItem, deleteItem;
            /// <summary>
            /// Each command is built once per entry on first access and can always execute; the
            /// unlock check happens inside the action instead.
            /// </summary>
            public ICommand EditItem { get { if (editItem == null) { editItem = new RelayCommand(param => this.EditItemDo(), param => true); } return editItem; } }
            public ICommand DeleteItem { get { if (deleteItem == null) { deleteItem = new RelayCommand(param => this.DeleteItemDo(), param => true); } return deleteItem; } }
            #region INotifyPropertyChanged
            public event PropertyChangedEventHandler PropertyChanged;
            protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                if (!EqualityComparer<T>.Default.Equals(field, value))
                {
                    field = value;
                    OnPropertyChanged(propertyName);
                    return true;
                }
                return false;
            }
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
            {
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs(caller));
            }
            #endregion

        }

        /// <summary>
        /// Limits per core type, 10 and 20, with 0 for Unknown; no method here checks them when
        /// adding.
        /// </summary>
        public static int MaxApplicationCount(CustomApplication.CoreType type)
        {
            switch (type)
            {
                case CustomApplication.CoreType.CustomApplication:
                    return 10;
                case CustomApplication.CoreType.ProgrammingPlugin:
                    return 20;
                default:
                    return 0;
            }
        }
        /// <summary>
        /// Counts the entries of one type, for comparison with MaxApplicationCount.
        /// </summary>
        public int GetApplicationCount(CustomApplication.CoreType type)
        {
            return CustomApps.Where(x => x.Type == type).Count();
        }

        public CustomApplicationManager()
        {
            CustomApps = new List<CustomApplication>();
        }

        /// <summary>
        /// Linear search returning the first entry with the Uid, or null.
        /// </summary>
        public CustomApplication GetCustomApp(Guid uid)
        {
            foreach (CustomApplication app in CustomApps)
            {
                if (app.Uid == uid)
                {
                    return app;
                }
            }
            return null;
        }
        /// <summary>
        /// Replaces only the program bytes of an existing entry by copying ms from its start.
        /// Unknown uids are ignored, and DataIntegrityCheck and the metadata keep their values.
        /// </summary>
        public void InstallBinaryToExisting(Guid uid, MemoryStream ms)
        {
            var app = GetCustomApp(uid);
            if (app != null)
            {
                app.Data = new MemoryStream(); ms.Seek(0, SeekOrigin.Begin); ms.CopyTo(app.Data);
            }
        }

        public Guid AddApplication(string name, MemoryStream ms, CustomApplication.CoreType type)
        {
            return AddApplication(name, Guid.NewGuid(), ms, type);
        }
        /// <summary>
        /// Copies ms from its start into the entry's empty stream, which leaves both ms and Data
        /// positioned at their ends; a null ms leaves an empty program.
        /// </summary>
        public Guid AddApplication(string name, Guid uid, MemoryStream ms, CustomApplication.CoreType type)
        {
            CustomApplication newApplication = new CustomApplication();

            newApplication.Name = name;

            newApplication.Uid = uid;
            if (ms != null)
            {
                ms.Seek(0, System.IO.SeekOrigin.Begin); ms.CopyTo(newApplication.Data);
            }
            newApplication.Type = type;

            lock (CustomApps)
            {
                CustomApps.Add(newApplication);
            }

            return newApplication.Uid;
        }
        /// <summary>
        /// Creates a placeholder with no program and IsInError already true, so the error icon
        /// shows until a file is loaded and Check passes.
        /// </summary>
        public void AddApplication(string name, CustomApplication.CoreType type)
        {
            lock (CustomApps)
            {
                CustomApplication newApplication = new CustomApplication();

                newApplication.Name = name;
                newApplication.Type = type;
                newApplication.IsInError = true;

                CustomApps.Add(newApplication);
            }
        }
        /// <summary>
        /// Removes the first entry with the uid, if there is one.
        /// </summary>
        public void RemoveApplication(Guid uid)
        {
            lock (CustomApps)
            {
                var app = CustomApps.FirstOrDefault(x => x.Uid == uid);
                if (app != null)
                {
                    CustomApps.Remove(app);
                }
            }
        }
        public int Count
        {
            get { lock (CustomApps) { return CustomApps.Count; } }
        }
        /// <summary>
        /// True only when the entry exists and holds program bytes; an entry whose Data access
        /// throws counts as absent.
        /// </summary>
        public bool Contains(Guid uid)
        {
            lock (CustomApps)
            {
                var app = CustomApps.FirstOrDefault(x => x.Uid == uid);
                if (app != null)
                {
                    try { return app.Data.Length > 0; }
                    catch { return false; }
                }
                else { return false; }
            }
        }
        /// <summary>
        /// Unlike Contains, this is true for any entry with the uid, including placeholders without
        /// data.
        /// </summary>
        public bool ContainsSkeleton(Guid uid)
        {
            return CustomApps.Count(x => x.Uid == uid) > 0;
        }

        /// <summary>
        /// Stops at the first failure, so entries after it keep their previous IsInError; if there
        /// are no entries of that type, it returns true.
        /// </summary>
        public bool CheckAll(CustomApplication.CoreType type)
        {
            lock (CustomApps)
            {
                foreach (CustomApplication a in CustomApps.Where(x => x.Type == type))
                {
                    if (a.Check() == false) { return false; }
                }
            }
            return true;
        }

        /// <summary>
        /// Delegates with the entry's Uid.
        /// </summary>
        public static string BuildRemotePath(string configRoot, CustomApplication c, bool pathContainsFile = true)
        {
            return BuildRemotePath(configRoot, c.Uid, pathContainsFile);
        }

        /// <summary>
        /// Takes the directory part of configRoot and adds back its file-name part only when
        /// pathContainsFile is false. It then appends cao and the uid in its default hyphenated
        /// form.
        /// </summary>
        public static string BuildRemotePath(string configRoot, Guid softwareUid, bool pathContainsFile = true)
        {
            return Utils.Linux.PathCombine(
                    Utils.Linux.GetDirectoryName(configRoot),
                    pathContainsFile ? string.Empty : Utils.Linux.GetFileName(configRoot),
                    "cao",
                    softwareUid.ToString());
        }
    }
}
