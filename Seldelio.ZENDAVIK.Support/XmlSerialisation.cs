using System.IO;
using System.Xml.Serialization;

namespace Seldelio.ZENDAVIK.Support
{
    /// <summary>
    /// Turns objects into XML text and back with XmlSerializer.
    /// </summary>
    public static class XmlSerialisation
    {
        /// <summary>
        /// The XML text of o, serialised as its runtime type.
        /// </summary>
        public static string XmlSerialize(object o)
        {
            XmlSerializer serializer = new XmlSerializer(o.GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, o);
                return writer.ToString();
            }
        }

        /// <summary>
        /// The T read from XML text written by XmlSerialize.
        /// </summary>
        public static T XmlDeserialize<T>(string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
