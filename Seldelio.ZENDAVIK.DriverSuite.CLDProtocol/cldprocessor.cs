/*
 * Parses received bytes back into messages with a state machine that moves from the top-level
 * fields (TopLevel) to command and length (Header) and then to the payload (Data). A message with
 * a zero length skips the Data stage. Each finished message goes into the returned list, and the
 * stage goes back to TopLevel for the next message in the same buffer. handlerStage and pendingMsg
 * persist on the instance between calls. So when a buffer ends exactly after the top-level fields
 * or after a header, the next call can carry on filling the same message, unless the caller asks
 * for a reset.
 */
using System.Collections.Generic;
using Seldelio.ZENDAVIK.Support;

namespace Seldelio.ZENDAVIK.DriverSuite.CLDProtocol
{
    public enum CLDHandlerStage
    {
        Header,
        Data,
        TopLevel
    }

    public class CLDProcessor
    {
        private const int CLD_PROTOCOL_COMMAND_SIZE = 2;
        private const int CLD_PROTOCOL_LENGTH_SIZE = 2;
        private const int CLD_PROTOCOL_CRC_SIZE = 2;
        private const int CLD_PROTOCOL_SA_SIZE = 1;
        private const int CLD_PROTOCOL_DA_SIZE = 1;
        private const int MINIMUM_TOP_LEVEL_SIZE = CLD_PROTOCOL_CRC_SIZE + CLD_PROTOCOL_SA_SIZE + CLD_PROTOCOL_DA_SIZE;
        private const int MINIMUM_PROTOCOL_LEN_REQ = CLD_PROTOCOL_COMMAND_SIZE + CLD_PROTOCOL_LENGTH_SIZE;

        /// <summary>
        /// Starts at TopLevel; left at Header or Data only when a call ran out of bytes on a stage
        /// boundary without being reset.
        /// </summary>
        private CLDHandlerStage handlerStage;
        /// <summary>
        /// The message still being filled when the last call returned, picked up again if
        /// handlerStage resumes at Header or Data.
        /// </summary>
        private CLDMessage pendingMsg;

        public CLDProcessor()
        {
            handlerStage = CLDHandlerStage.TopLevel;
        }

        public List<CLDMessage> CLDGetComponents(List<byte> rawData, bool isTopLevel, bool stripUsedBytes, bool resetHandlerStageOnExit)
        {
            // Copies the list into an array and parses all of it.
            return CLDGetComponents(rawData.ToArray(), rawData.Count, isTopLevel, stripUsedBytes, resetHandlerStageOnExit);
        }

        public List<CLDMessage> CLDGetComponents(byte[] rawData, int len, bool isTopLevel, bool stripUsedBytes, bool resetHandlerStageOnExit)
        {
            List<CLDMessage> retVal = new List<CLDMessage>();
            CLDMessage currentMsg = pendingMsg;
            // rawDataSize counts the bytes still unread and posParse indexes the next one; every
            // stage moves them by the same amount.
            int rawDataSize = len;
            int posParse = 0;
            bool bailOut = false;

            while ((rawDataSize > 0) && !bailOut)
            {
                switch (handlerStage)
                {
                    case CLDHandlerStage.TopLevel:
                        // Each pass through TopLevel starts a new message, so a pendingMsg left
                        // over from a bailed-out call is dropped here.
                        currentMsg = new CLDMessage();

                        if (isTopLevel)
                        {
                            if (rawDataSize >= MINIMUM_TOP_LEVEL_SIZE)
                            {
                                // The CRC comes first, matching the order Serialise writes; it is
                                // stored as read.
                                currentMsg.CRC = ByteStuffing.LittleArrayToPrimitive(rawData.SubArray(posParse, CLD_PROTOCOL_CRC_SIZE), typeof(ushort));
                                rawDataSize -= CLD_PROTOCOL_CRC_SIZE;
                                posParse += CLD_PROTOCOL_CRC_SIZE;

                                currentMsg.SourceAddress = rawData[posParse];
                                rawDataSize--;
                                posParse++;

                                currentMsg.DestinationAddress = rawData[posParse];
                                rawDataSize--;
                                posParse++;

                                handlerStage = CLDHandlerStage.Header;
                            }
                            else
                            {
                                bailOut = true;
                            }
                        }
                        else
                        {
                            // Nested payloads have no CRC or address bytes, so the stage moves
                            // straight to Header without consuming anything. The loop continues
                            // because bytes remain.
                            handlerStage = CLDHandlerStage.Header;
                        }
                        break;

                    case CLDHandlerStage.Header:
                        if (rawDataSize >= MINIMUM_PROTOCOL_LEN_REQ)
                        {
                            currentMsg.Command = ByteStuffing.LittleArrayToPrimitive(rawData.SubArray(posParse, CLD_PROTOCOL_COMMAND_SIZE), typeof(ushort));
                            currentMsg.Length = ByteStuffing.LittleArrayToPrimitive(rawData.SubArray(posParse + CLD_PROTOCOL_COMMAND_SIZE, CLD_PROTOCOL_LENGTH_SIZE), typeof(ushort));
                            rawDataSize -= MINIMUM_PROTOCOL_LEN_REQ;
                            posParse += MINIMUM_PROTOCOL_LEN_REQ;

                            // A zero-length message is complete after its 4 header bytes and keeps
                            // the empty Data list from its constructor.
                            if (currentMsg.Length > 0)
                            {
                                handlerStage = CLDHandlerStage.Data;
                            }
                            else
                            {
                                retVal.Add(currentMsg);
                                handlerStage = CLDHandlerStage.TopLevel;
                            }
                        }
                        else
                        {
                            bailOut = true;
                        }
                        break;

                    case CLDHandlerStage.Data:
                        // For a nested buffer of 6 bytes whose header gives Length 2, this stage
                        // takes the last 2 bytes and the message is returned. With only 1 byte
                        // left, the call bails out instead.
                        if (rawDataSize >= currentMsg.Length)
                        {
                            currentMsg.Data = new List<byte>(rawData.SubArray(posParse, currentMsg.Length));
                            rawDataSize -= currentMsg.Length;
                            posParse += (int)currentMsg.Length;
                            retVal.Add(currentMsg);
                            handlerStage = CLDHandlerStage.TopLevel;
                        }
                        else
                        {
                            bailOut = true;
                        }
                        break;
                }
            }

            // A bail-out always resets to TopLevel, so the bytes already consumed for an
            // unfinished message are not resumed on the next call. Only a clean end of buffer can
            // leave the stage mid-message, and only if the caller did not ask for a reset.
            if (resetHandlerStageOnExit | bailOut) handlerStage = CLDHandlerStage.TopLevel;
            // Saved even after a reset, though a TopLevel stage replaces it with a new message on
            // the next call.
            pendingMsg = currentMsg;

            return retVal;
        }
    }
}
