using System.IO;
using System.Xml.Serialization;

namespace Seldelio.ZENDAVIK.Support.CustomApplicationTypes
{
    /// <summary>
    /// The metadata block at the head of a signed custom application file (.pvsgapp): what the
    /// application is and its version. It is stored as XML.
    /// </summary>
    public class Metadata
    {
        /// <summary>
        /// What kind of object the file holds.
        /// </summary>
        public enum CoreType
        {
            Unknown,
            CustomApplication,
            ProgrammingPlugin
        }

        public CoreType Type;
        public string Name;
        public string Description;
        public int VersionMajor;
        public int VersionMinor;
        public int VersionBuild;
        public int VersionIssue;
        /// <summary>
        /// DateTime.ToBinary of the build date.
        /// </summary>
        public long BuildDate;

        /// <summary>
        /// The metadata as stored in the file.
        /// </summary>
        public static byte[] Serialise(Metadata m)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Metadata));
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.Serialize(ms, m);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads stored metadata into m.
        /// </summary>
        public static void Deserialise(byte[] data, ref Metadata m)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Metadata));
            using (MemoryStream ms = new MemoryStream(data))
            {
                m = (Metadata)serializer.Deserialize(ms);
            }
        }
    }
}
