/*
 * Holds the list of CAN port settings, each with a numeric id and a baud rate. A display name is
 * derived from the id, and a static table maps the supported baud rates to text labels.
 */
using System.Collections.Generic;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    public class CANConfiguration
    {
        public List<CANPortProperties> PortProperties { get; set; }
        public CANConfiguration()
        {
            this.PortProperties = new List<CANPortProperties>();
        }

        public class CANPortProperties
        {
            public int Id { get; set; }

            public int BaudRate { get; set; }

            [System.Xml.Serialization.XmlIgnore]
            public string BusName
            {
                get
                {
                    // Ids count from zero, so Id 0 shows as "CAN 1".
                    return "CAN " + (Id + 1);
                }
            }

            [System.Xml.Serialization.XmlIgnore]
            public static Dictionary<int, string> BaudRateLookup = new Dictionary<int, string>()
        {
            { 250000, "250 kbps" },
            { 500000, "500 kbps" },
            { 1000000, "1 Mbps" },
        };
        }
    }
}
