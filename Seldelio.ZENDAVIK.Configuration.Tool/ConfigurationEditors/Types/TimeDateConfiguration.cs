using System.Collections.Generic;
using System.Xml.Serialization;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    /// <summary>
    /// Where the device takes its time and date from.
    /// </summary>
    public class TimeDateConfiguration
    {
        /// <summary>
        /// The time/date sources; the value is what the device configuration stores.
        /// </summary>
        public enum TimeDateSource
        {
            None,
            J1939
        }

        public TimeDateSource Source { get; set; }

        /// <summary>
        /// The CAN bus (0-based) carrying the J1939 time/date provider.
        /// </summary>
        public int J1939SourceBus { get; set; }

        /// <summary>
        /// The source address of the J1939 time/date provider.
        /// </summary>
        public byte J1939SourceAddress { get; set; }

        /// <summary>
        /// The source address of the J1939 management stack on J1939SourceBus, which requests the
        /// time/date.
        /// </summary>
        public byte J1939ManagementSourceAddress { get; set; }

        /// <summary>
        /// Source addresses 0 to 253 with their hex text. 254 and 255 are left out.
        /// </summary>
        [XmlIgnore]
        public static Dictionary<int, string> AllowableJ1939SourceAddresses
        {
            get
            {
                Dictionary<int, string> result = new Dictionary<int, string>();
                for (int i = 0; i <= 253; i++)
                {
                    result.Add(i, "0x" + i.ToString("X2"));
                }
                return result;
            }
        }

        public TimeDateConfiguration()
        {
        }
    }
}
