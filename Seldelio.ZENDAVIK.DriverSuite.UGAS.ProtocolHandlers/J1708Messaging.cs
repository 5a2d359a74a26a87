namespace Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers
{
    using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
    using Seldelio.ZENDAVIK.J1708.Types;
    using System.Collections.Generic;

    /// <summary>
    /// Encapsulates handling of J1708 messaging (CLD root category 20).
    /// </summary>
    public static class J1708Messaging
    {
        #region Declarations
        /// <summary>
        /// CLD protocol message Ids.
        /// </summary>
        public enum ProtocolCommands
        {
            ReceiveJ1708Message = 0x01,
            SendJ1708Message = 0x04
        }

        /// <summary>
        /// The size of the header ahead of the J1708 bytes: a flags byte when received (bit 0 set
        /// when DLA is enabled), the priority when sent.
        /// </summary>
        private const int HEADER_SIZE = 1;

        /// <summary>
        /// The SendMessageFunction.
        /// </summary>
        private static UGASCommon.SendMessageToDeviceDelegate SendMessageFunction;

        /// <summary>
        /// Function to return elapsed time in milliseconds.
        /// </summary>
        private static Seldelio.ZENDAVIK.Support.Delegates.GetElapsedTimeDelegate GetConnectionTime;

        /// <summary>
        /// The Protocol buffer and control.
        /// </summary>
        private static CLDProcessor cldProcessor = new CLDProcessor();
        #endregion

        /// <summary>
        /// The delegate for a received J1708 message.
        /// </summary>
        /// <param name="msg">The message.</param>
        /// <param name="isDLAEnabled">True if the device is engaged in data link adapter mode.</param>
        public delegate void J1708MessageReceivedDelegate(J1708Types.J1708Message msg, bool isDLAEnabled);

        /// <summary>
        /// An event triggered whenever a J1708 message is received.
        /// </summary>
        public static event J1708MessageReceivedDelegate J1708MessageReceived;

        /// <summary>
        /// Store the Get Connection Time function.
        /// </summary>
        /// <param name="d">The function to store.</param>
        public static void SetGetConnectionTimeFunction(Support.Delegates.GetElapsedTimeDelegate d)
        {
            GetConnectionTime = d;
        }

        /// <summary>
        /// Store the SendMessageFunction.
        /// </summary>
        /// <param name="s">The SendMessageFunction.</param>
        public static void SetSendMessageFunction(UGASCommon.SendMessageToDeviceDelegate s)
        {
            SendMessageFunction = s;
        }

        /// <summary>
        /// Send a J1708 message. The checksum is calculated here, as the sender gives only the
        /// identifier and data.
        /// </summary>
        /// <param name="msg">The message to send.</param>
        public static void SendJ1708Message(J1708Types.J1708Message msg)
        {
            msg.Checksum = msg.CalculateChecksum();
            List<byte> data = new List<byte> { msg.Priority };
            data.AddRange(msg.Serialise());

            CLDMessage m = new CLDMessage
            {
                Command = (ushort)CLDRootCommands.Commands.J1708Messaging
            };
            m.AddChild(new CLDMessage
            {
                Command = (ushort)ProtocolCommands.SendJ1708Message,
                Data = data
            });
            // If no send function has been set, the message is dropped.
            if(SendMessageFunction != null)
            {
                SendMessageFunction(m, false);
            }
        }

        /// <summary>
        /// Process Incoming CLD Messages.
        /// </summary>
        /// <param name="rawData">Incoming raw data.</param>
        public static void Handler(List<byte> rawData)
        {
            foreach(CLDMessage m in cldProcessor.CLDGetComponents(rawData, false, false, true))
            {
                // A message needs the flags byte, an identifier and a checksum.
                if(m.Command == (ushort)ProtocolCommands.ReceiveJ1708Message && m.Data != null && m.Data.Count >= HEADER_SIZE + 2)
                {
                    J1708Types.J1708Message msg = new J1708Types.J1708Message(m.Data.GetRange(HEADER_SIZE, m.Data.Count - HEADER_SIZE));
                    if(GetConnectionTime != null)
                    {
                        msg.Timestamp = (uint)GetConnectionTime();
                    }
                    if(J1708MessageReceived != null)
                    {
                        J1708MessageReceived(msg, (m.Data[0] & 0x01) == 0x01);
                    }
                }
            }
        }
    }
}
