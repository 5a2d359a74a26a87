/*
 * Builds protocol messages and turns them into bytes. Each message holds a command, a length and
 * either raw data bytes or a list of nested child messages, and DataType records which one it
 * holds. Serialise writes the command and length, then either the data or each child's own
 * serialised bytes, recursing through the tree. CalculateDataLength works out the length field
 * first, from the children's sizes. Only the outermost call, with isTopLevel set, adds the CRC and
 * the two address bytes.
 */
using System.Collections.Generic;
using Seldelio.ZENDAVIK.Support;

namespace Seldelio.ZENDAVIK.DriverSuite.CLDProtocol
{
    public class CLDMessage
    {
        public const int PROTOCOL_COMMAND_SIZE = 2;
        public const int PROTOCOL_LENGTH_SIZE = 2;
        public const int PROTOCOL_SOURCE_ADDR_SIZE = 1;
        public const int PROTOCOL_DEST_ADDR_SIZE = 1;
        public const int PROTOCOL_CRC_SIZE = 2;
        /// <summary>
        /// Every message, nested or outermost, starts with this 4-byte command-and-length header,
        /// which is why CalculateDataLength counts it once per child; only the outermost message
        /// also carries the 4 bytes of PROTOCOL_MSG_TOP_LEVEL_HEADER_SIZE.
        /// </summary>
        public const int PROTOCOL_MSG_HEADER_SIZE = PROTOCOL_COMMAND_SIZE + PROTOCOL_LENGTH_SIZE;
        public const int PROTOCOL_MSG_TOP_LEVEL_HEADER_SIZE = PROTOCOL_SOURCE_ADDR_SIZE + PROTOCOL_DEST_ADDR_SIZE + PROTOCOL_CRC_SIZE;

        private List<byte> rawData;
        private List<CLDMessage> childMessages;

        public int SourceAddress;
        public int DestinationAddress;
        public ushort Command;
        public ushort Length;
        public ushort CRC;
        public MessageDataType DataType;

        public List<byte> Data
        {
            get { return rawData; }
            // Assigning Data, even null, switches the message to raw mode, so Serialise ignores
            // any children from then on.
            set
            {
                rawData = value;
                DataType = MessageDataType.Raw;
            }
        }
        public List<CLDMessage> ChildMessages
        {
            get { return childMessages; }
            set
            {
                childMessages = value;
                DataType = MessageDataType.Child;
            }
        }

        public enum MessageDataType
        {
            Raw,
            Child
        }

        public CLDMessage()
        {
            DataType = MessageDataType.Raw;
            Data = new List<byte>();
            // 0xFF is the address default until the caller sets one; Serialise writes each address
            // as a single byte cast.
            DestinationAddress = 0xFF;
            SourceAddress = 0xFF;
        }

        public void AddChild(CLDMessage m)
        {
            // Clearing Data through its setter sets DataType to Raw, so the next line must come
            // after it to leave the message in child mode.
            Data = null;
            DataType = MessageDataType.Child;
            if (childMessages == null)
            {
                childMessages = new List<CLDMessage>();
            }
            childMessages.Add(m);
        }

        public List<byte> Serialise(bool isTopLevel)
        {
            List<byte> retVal = new List<byte>();

            if (isTopLevel)
            {
                // These two bytes only hold the place of the CRC; they are overwritten at the end,
                // once the rest of the frame exists to checksum.
                retVal.AddRange(new List<byte> { 0xFE, 0xFE });
                retVal.AddRange(new List<byte> { (byte)SourceAddress, (byte)DestinationAddress });
            }

            retVal.AddRange(ByteStuffing.PrimitiveToLittleArray(Command));
            // CalculateDataLength also refreshes the Length field on this message and on every
            // descendant as it goes.
            retVal.AddRange(ByteStuffing.PrimitiveToLittleArray(CalculateDataLength()));

            if (DataType == MessageDataType.Child)
            {
                foreach (CLDMessage msg in childMessages)
                    retVal.AddRange(msg.Serialise(false));
            }
            else
            {
                retVal.AddRange(Data);
            }

            if (isTopLevel)
            {
                // The CRC is taken over the bytes from index 2 on, past the placeholder, and
                // stored over bytes 0 and 1, so a top-level frame reads CRC, source, destination,
                // command, length, payload.
                List<byte> tmpArr = ByteStuffing.PrimitiveToLittleArray((ushort)Utils.crc16(retVal, 2, retVal.Count - 2));
                retVal[0] = tmpArr[0];
                retVal[1] = tmpArr[1];
            }

            return retVal;
        }

        private ushort CalculateDataLength()
        {
            // For a parent with children carrying 3 and 0 data bytes, Length = (4 + 3) + (4 + 0) =
            // 11.
            if (DataType == MessageDataType.Child)
            {
                Length = 0;
                foreach (CLDMessage tmpMsg in childMessages)
                {
                    Length += PROTOCOL_MSG_HEADER_SIZE;
                    Length += tmpMsg.CalculateDataLength();
                }
            }
            else
            {
                Length = (ushort)Data.Count;
            }

            return Length;
        }
    }
}
