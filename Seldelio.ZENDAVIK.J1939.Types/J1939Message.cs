using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Seldelio.ZENDAVIK.CAN.Types;

namespace Seldelio.ZENDAVIK.J1939.Types
{
    /// <summary>
    /// Holds one message's priority, addresses, group number and payload, and converts it to and
    /// from a single extended bus frame.
    /// </summary>
    public class J1939Message
    {
        /// <summary>
        /// J1939 Broadcast "Dontcare" Address
        /// </summary>
        public const byte J1939_BROADCAST_ADDRESS = 0xFF;
        public const int J1939_STANDARD_MESSAGE_SIZE = 8; // (single CAN frame):
        /// <summary>
        /// Upper payload limit for one message; payloads above J1939_STANDARD_MESSAGE_SIZE bytes
        /// cannot go out as a single frame.
        /// </summary>
        public const int J1939_MAX_MESSAGE_SIZE = 1785;
        public enum MessageFormat
        {
            PDU1,
            PDU2
        }
        public enum HowToSend
        {
            BAM,
            TPCM
        }

        private uint pgn;

        /// <summary>
        /// Platform dependent, determined by the receiver of the message usually.
        /// </summary>
        public uint Timestamp { get; set; }
        /// <summary>
        /// Value specificial to Kvaser's Basic CAN API
        /// </summary>
        public byte Echo { get; set; }
        /// <summary>
        /// Priority for sending a J1939 Message
        /// </summary>
        public byte Priority { get; set; }
        /// <summary>
        /// 8-bit value stored in LSB of 20 bit Identifier
        /// </summary>
        public byte SourceAddress { get; set; }
        /// <summary>
        /// 8-bit value stored in a mid-section of 20-bit Identifier
        /// </summary>
        public byte DestinationAddress { get; set; }
        /// <summary>
        /// Payload data of J1939 Message
        /// </summary>
        public List<byte> Data { get; set; }
        public bool IsValid { get; set; }

        /// <summary>
        /// PDU1 if PGN=0 to 2^16-1 AND DA = any value between 0 to 2^8 - 1
        /// PDU2 if PGN=0 to 2^16-1 AND DA = set to "don't care" to 2^8-1
        /// </summary>
        public MessageFormat Format { get; set; }
        /// <summary>
        /// True preserves/enforces a selected "Destination Address" for a particular J1939Message.
        /// </summary>
        public bool IsDestAddrPersistent { get; set; }
        /// <summary>
        /// Mode is dependent on the scope of the J1939 Message length
        /// 1) BAM - preferred for 1050 bytes or greater Messages.
        /// 2) CMDT - used for sending 253 to 1049 bytes of data in J1939 Messsage.
        /// </summary>
        public HowToSend LongMessageSendMode { get; set; }

        /// <summary>
        /// No-arg standalone constructor. Just sets up the list for message payload data.
        /// </summary>
        public J1939Message()
        {
            Data = new List<byte>();
            IsValid = true;
            // New messages default to TPCM unless a caller picks BAM.
            LongMessageSendMode = HowToSend.TPCM;
        }
        /// <summary>
        /// Copy-constructor for a new instance of a deep copy
        /// </summary>
        /// <param name="m"></param>
        public J1939Message(J1939Message m)
        {
            Timestamp = m.Timestamp;
            Echo = m.Echo;
            PGN = m.PGN;
            Priority = m.Priority;
            SourceAddress = m.SourceAddress;
            DestinationAddress = m.DestinationAddress;
            Format = m.Format;
            LongMessageSendMode = m.LongMessageSendMode;
            IsDestAddrPersistent = m.IsDestAddrPersistent;
            Timestamp = m.Timestamp;
            // The payload is copied byte by byte, so changing one message's Data list never
            // changes the other's.
            Data = new List<byte>(m.Data.Count);
            foreach (byte b in m.Data)
            {
                Data.Add(b);
            }
            IsValid = true;
        }
        /// <summary>
        /// From CANFrame to J1939Message - Standard overload constructor
        /// </summary>
        /// <param name="cf"></param>
        public J1939Message(CANFrame cf)
        {
            // The message stays invalid, with Data left null, unless the frame is CAN20Extended.
            IsValid = false;
            if ((cf.FrameType) == Seldelio.ZENDAVIK.CAN.Types.CANFrameType.Extended)
            {
                uint canId = cf.ExtendedIdentifier();

                this.Timestamp = cf.Timestamp;
                // Priority is bits 26 to 28 of the 29-bit identifier, PGN is bits 8 to 25 and the
                // source address is bits 0 to 7.
                this.Priority = (byte)((canId >> 26) & 0x07);
                // This goes through the PGN setter. When the PDU format byte is 0xEF or lower, the
                // setter clears the low byte, so 0xEA21 is stored as 0xEA00.
                this.PGN = (canId & 0x03FFFF00) >> 8;
                this.SourceAddress = (byte)(canId & 0xFF);
                if (Format == MessageFormat.PDU1)
                {
                    this.DestinationAddress = (byte)((canId >> 8) & 0xFF);
                }
                int numData = (int)cf.DLC;
                // GetRange throws if DLC is larger than the frame's data array.
                this.Data = new List<byte>(cf.Data.ToList().GetRange(0,numData));
                IsValid = true;
            }
        }

        /// <summary>
        /// Converting the J1939 Message into a standard CAN message, commonly for TPCM
        /// transactions.
        /// </summary>
        /// <returns></returns>
        public CANFrame ToCANFrame()
        {
            CANFrame cf = null; 
            // Returns null for payloads over 8 bytes; those need a transport-layer mode instead.
            if (DataLength <= 8)
            {
                cf = new CANFrame();
                uint pgnordest =  PGN;
                if(((PGN >> 8 ) & 0xFF) <= 0xEF)
                {
                    // For PDU format bytes up to 0xEF the low byte carries the destination. For
                    // example, PGN 0xEA00 with destination 0x21 gives 0xEA21.
                    pgnordest = PGN & 0x3FF00;     // Clear PGN
                    pgnordest += (DestinationAddress & 0xFFu);    // Dest addr for PDU1.
                }
                // Priority 6, 0xEA21 and source 0x80 give 0x18000000 | 0xEA2100 | 0x80 =
                // 0x18EA2180.
                uint newid = (uint)((Priority & 0x7) << 26) | ((pgnordest & 0x3FFFF) << 8) | (SourceAddress & 0xFFu); // Build it
                newid &= (0x1FFFFFFF);  // 0x1FFFFFFF - Mask off NBT bit
                // Bit 31 is set after the value is cut to 29 bits, so 0x18EA2180 becomes
                // 0x98EA2180.
                newid |= (1u << 31); // Set NBT 

                cf.Identifier = newid;
                cf.FrameType = Seldelio.ZENDAVIK.CAN.Types.CANFrameType.Extended;
                cf.DLC =(byte)DataLength;
                cf.Data = Data.ToArray();
            }
            return cf;
        }

        /// <summary>
        /// J1939 "PGN" data is read-only and can inform you whether or not the PGN can be considered broadcast PDU2.
        /// </summary>
        public uint PGN
        {
            get
            {
                return pgn;
            }
            set
            {
                // The stored value is used as given when the PDU format byte is above 0xEF.
                pgn = value;
                // Note that this uses the entire PGN to determine PDU1 type
                if (( (pgn >> 8) & 0xFF) <= 0xEF) // Format = Destination Specific (PDU 1)
                {
                    pgn &= 0x3FF00;     // Mask out DestAddr//PGN is always a multiple of 256, so just clear the low 8 bits. PGN no longer contains the 8-bit destination address
                    Format = MessageFormat.PDU1;
                }
                else     // Else Format = Broadcast (PDU 2)
                {
                    // With IsDestAddrPersistent set, a destination chosen earlier survives a PGN
                    // change; otherwise it is reset to 0xFF.
                    if (!IsDestAddrPersistent)
                    {
                         DestinationAddress = J1939_BROADCAST_ADDRESS;
                    }
                    Format = MessageFormat.PDU2;
                }
            }
        }

        /// <summary>
        /// Returns the Message Value timestamp value as string.
        /// </summary>
        public string TimestampAsString
        {
            // Divides by 1000, so 1500 gives "1.5" using the current culture's decimal separator.
            get { return ((Timestamp / 1000d)).ToString(); }
        }
        /// <summary>
        /// Returns the Message Format of "PDU1" (Destination Specific PDU) or "PDU2" (Broadcast PDU)
        /// </summary>
        public bool IsBroadcastType
        {
            get { return Format == MessageFormat.PDU2; }
        }
        /// <summary>
        /// Returns the Message Destination Address (concerning PDU1 messages) only
        /// as "True" (if ecual to 0xFF) or "False" (if lower than 0xFF);
        /// </summary>
        public bool IsBroadcastDestined
        {
            get { return DestinationAddress == J1939_BROADCAST_ADDRESS; }
        }
        /// <summary>
        /// Returns "true" for a message that can't be put into a single CAN datarame
        /// (meaning it has a length greater than 8Bytes)
        /// </summary>
        public bool IsLongMessage
        {
            get
            {
                // More than 8 bytes means ToCANFrame returns null.
                return DataLength > 8;
            }
        }
        /// <summary>
        /// According to the J1939 Simulator User Manual Appendix A, the length
        /// is also called the "Datalength" which indicates the number of bytes
        /// for the total message after consolidated if it is a long message.
        /// </summary>
        public string LengthAsString
        {
            get { return (Data.Count).ToString(); }
        }
        /// <summary>
        /// Point to point sources as uppercase HEX string
        /// </summary>
        public string SourceAddrAsString
        {
            get { return SourceAddress.ToString("X2"); }
        }
        /// <summary>
        /// Destination located within a PDU1 message as uppercase HEX string
        /// </summary>
        public string DestAddrAsString
        {
            get { return DestinationAddress.ToString("X2"); }
        }

        /// <summary>
        /// Priority convenience property to return the LSN (low nibble for message priority)
        /// as a string
        /// </summary>
        public string PriorityAsString
        {
            get { return Priority.ToString(); }
        }
        /// <summary>
        /// Convenience property to return the Parameter Group Number as an uppercase HEX string
        /// </summary>
        public string PGNAsString
        {
            get
            {
                // J1939 PGN field is 3 bytes, but if applicable transport layers (TP) 
                // are not found, then the PGN HEX string needs to specify 2 chars for HEX.
                if (PGN != 0)
                {
                    // The Format is already specific for "2" characters.
                    return PGN.ToString("X2");
                }
                else
                {
                    return "0000";
                }
            }
        }
        /// <summary>
        /// Convenience property to return the message content/payload as uppercase ASCII-HEX string.
        /// </summary>
        public string DataAsString
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach(byte d in Data)
                {
                    sb.Append(d.ToString("X2"));
                    sb.Append(" ");
                }
                // Bytes are separated by single spaces with no trailing space; an empty payload
                // gives "".
                return sb.ToString().TrimEnd(new char[] { ' ' } );
            }
        }
        /// <summary>
        /// Convenience property to return the message content/payload as uppercase hex string.
        /// </summary>
        public string DataAsHexString
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte d in Data)
                {
                    sb.Append(d.ToString("X2"));
                    sb.Append(" ");
                }
                return sb.ToString().TrimEnd(new char[] { ' ' } );
            }
        }
        /// <summary>
        /// Convenience property to return the message conent/payload as Decimals
        /// </summary>
        public string DataAsDecString
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte d in Data)
                {
                    sb.Append(d.ToString());
                    sb.Append(" ");
                }
                return sb.ToString().TrimEnd(new char[] { ' ' } );
            }
        }
        /// <summary>
        /// Convenience property to return message content/payload as ASCII decoded text.
        /// </summary>
        public string DataAsASCIIString
        {
            get
            {
                // Bytes above 0x7F are decoded by Encoding.ASCII as '?'.
                return Encoding.ASCII.GetString(Data.ToArray());
            }
        }
        /// <summary>
        /// Convience property to return the number of message conent/payload elements.
        /// 
        /// (Also known as the "size of the consolidated data" if it is a long message.)
        /// </summary>
        public uint DataLength
        {
            get
            {
                return (uint)Data.Count;
            }
        }


    } // end class
} // end ns
