using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Seldelio.ZENDAVIK.Tools.Licensing
{
    /// <summary>
    /// A tool's licence. A user sends the challenge (the tool's id, the machine and the tool's
    /// features) to ask for a licence; the licence that comes back is a signed list of features
    /// and their privilege levels, "body.signature", both base64, the body being the licence XML
    /// in UTF-8 and the signature RSA/SHA-256 over it by the licence issuer.
    /// </summary>
    public class CommonLicense
    {
        #region Types
        /// <summary>
        /// One licensed feature of a tool.
        /// </summary>
        public class Feature
        {
            /// <summary>
            /// How much of a feature a licence allows. The zero value is what an unlicensed feature gets.
            /// </summary>
            public enum PrivilegeLevel
            {
                None,
                Standard,
                Full
            }

            /// <summary>
            /// The feature's guid, fixed in the tool
            /// </summary>
            public Guid Id { get; set; }

            /// <summary>
            /// The feature's name
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// The privilege the licence grants for it
            /// </summary>
            public PrivilegeLevel Level { get; set; }
        }

        /// <summary>
        /// What the loaded licence allows, or why nothing is licensed.
        /// </summary>
        public class LicenseSummary
        {
            /// <summary>
            /// True when a licence is loaded and verified
            /// </summary>
            public bool IsLicensed { get; set; }

            /// <summary>
            /// The state of the licence: why it was refused, or that it is valid
            /// </summary>
            public string Reason { get; set; }

            /// <summary>
            /// Whom the licence was issued to
            /// </summary>
            public string Holder { get; set; }

            /// <summary>
            /// When the licence ends, if it does
            /// </summary>
            public DateTime? Expires { get; set; }

            /// <summary>
            /// The features licensed (empty when unlicensed)
            /// </summary>
            public List<Feature> Features { get; set; }
        }
        #endregion

        #region Variables
        /// <summary>
        /// The licence issuer's public key (RSA key value XML) that verifies licences. It is not
        /// part of this source and none ships, so until it is supplied no licence validates.
        /// </summary>
        private static readonly string VerificationKeyXml = "";

        private readonly Guid toolId;
        private byte[] body;
        private byte[] signature;
        private XElement licence;
        private List<Feature> features;
        private bool valid;
        private string reason;
        #endregion

        #region Constructor
        /// <summary>
        /// An empty licence for the tool with the given id.
        /// </summary>
        public CommonLicense(Guid toolId)
        {
            this.toolId = toolId;
            this.features = new List<Feature>();
            this.reason = "No licence has been loaded.";
        }
        #endregion

        #region Methods
        /// <summary>
        /// Parse a licence key. Throws a FormatException giving the reason when it is not a licence;
        /// the licence is not valid until Validate passes.
        /// </summary>
        public void FromString(string text)
        {
            this.valid = false;
            this.body = null;
            this.signature = null;
            this.licence = null;
            this.features = new List<Feature>();

            if (string.IsNullOrWhiteSpace(text))
            {
                this.reason = "No licence key is installed.";
                throw new FormatException(this.reason);
            }
            try
            {
                string[] parts = text.Trim().Split('.');
                byte[] newBody = Convert.FromBase64String(parts[0]);
                byte[] newSignature = Convert.FromBase64String(parts[1]);
                XElement newLicence = XElement.Parse(Encoding.UTF8.GetString(newBody));
                List<Feature> newFeatures = new List<Feature>();
                foreach (XElement f in newLicence.Elements("Feature"))
                {
                    newFeatures.Add(new Feature()
                    {
                        Id = (Guid)f.Attribute("Id"),
                        Name = (string)f.Attribute("Name"),
                        Level = (Feature.PrivilegeLevel)Enum.Parse(typeof(Feature.PrivilegeLevel), (string)f.Attribute("Level"))
                    });
                }
                if (parts.Length != 2 || newLicence.Name != "License")
                {
                    throw new FormatException();
                }
                this.body = newBody;
                this.signature = newSignature;
                this.licence = newLicence;
                this.features = newFeatures;
                this.reason = "The licence has not been verified.";
            }
            catch (Exception)
            {
                this.reason = "The licence key is not a licence.";
                throw new FormatException(this.reason);
            }
        }

        /// <summary>
        /// Verify the parsed licence: its signature, that it is for this tool and machine, and that
        /// it has not expired. On failure the reason is kept for the summary.
        /// </summary>
        public bool Validate()
        {
            this.valid = false;
            if (this.licence == null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(VerificationKeyXml))
            {
                this.reason = "No licence verification key is available, so the licence cannot be verified.";
                return false;
            }
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(VerificationKeyXml);
                if (rsa.VerifyData(this.body, "SHA256", this.signature) == false)
                {
                    this.reason = "The licence signature does not verify.";
                    return false;
                }
            }
            if ((Guid?)this.licence.Attribute("Tool") != this.toolId)
            {
                this.reason = "The licence is for another tool.";
                return false;
            }
            string machine = (string)this.licence.Attribute("Machine");
            if (machine != null && string.Equals(machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase) == false)
            {
                this.reason = "The licence is for another machine (" + machine + ").";
                return false;
            }
            DateTime? expires = (DateTime?)this.licence.Attribute("Expires");
            if (expires.HasValue && expires.Value < DateTime.UtcNow)
            {
                this.reason = "The licence expired on " + expires.Value.ToString("yyyy-MM-dd") + ".";
                return false;
            }
            this.valid = true;
            this.reason = "The licence is valid.";
            return true;
        }

        /// <summary>
        /// The features of a verified licence; empty when none is.
        /// </summary>
        public List<Feature> GetFeatureList()
        {
            return this.valid ? new List<Feature>(this.features) : new List<Feature>();
        }

        /// <summary>
        /// The challenge a user sends to ask for a licence: the tool's id and name, this machine
        /// and the features asked for, as base64 of the challenge XML.
        /// </summary>
        public string GenerateChallenge(List<Feature> features, string name)
        {
            XElement challenge = new XElement("LicenseChallenge",
                new XAttribute("Tool", this.toolId),
                new XAttribute("Name", name),
                new XAttribute("Machine", Environment.MachineName),
                new XAttribute("Created", DateTime.UtcNow),
                features.Select(f => new XElement("Feature", new XAttribute("Id", f.Id), new XAttribute("Name", f.Name))));
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(challenge.ToString(SaveOptions.DisableFormatting)));
        }

        /// <summary>
        /// What is licensed, or why nothing is.
        /// </summary>
        public LicenseSummary GetSummary()
        {
            return new LicenseSummary()
            {
                IsLicensed = this.valid,
                Reason = this.reason,
                Holder = this.valid ? (string)this.licence.Attribute("Holder") : null,
                Expires = this.valid ? (DateTime?)this.licence.Attribute("Expires") : null,
                Features = GetFeatureList()
            };
        }
        #endregion
    }
}
