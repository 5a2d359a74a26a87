/*
 * Tests that call the driver service's static protocol handlers directly, without a service or
 * device. Outgoing messages reach Capture, which is installed as the send function and records
 * each root message's children in sent. Frames from the device are built by FromDevice and passed
 * to a handler's Handler method. Integers on both sides are 4-byte little-endian, written by Int
 * and read by IntAt. xUnit creates a new instance for each test, so sent starts empty every time.
 * Listeners on the static events are removed in finally so they do not outlive their test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers;
using Seldelio.ZENDAVIK.J1708.Types;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Support.Types;
using Xunit;
using static Seldelio.ZENDAVIK.Logging.LogTypes;

namespace Seldelio.ZENDAVIK.Tests
{
    using Logging = Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers.Logging;

    /// <summary>
    /// The protocol handlers of the driver service (024), driven through their Handler entry
    /// points with frames laid out as the device sends them. The handlers are static, so these
    /// tests share one collection and run one after another.
    /// </summary>
    [Collection("ProtocolHandlers")]
    public class ProtocolHandlerTests
    {
        /// <summary>The child messages the handler under test sent, in order.</summary>
        private readonly List<CLDMessage> sent = new List<CLDMessage>();

        /// <summary>
        /// Stands in as the send function: it keeps only the child messages, in order, and returns
        /// 0 for every send.
        /// </summary>
        private int Capture(CLDMessage m, bool secure)
        {
            sent.AddRange(m.ChildMessages);
            return 0;
        }

        /// <summary>The payload of a root message from the device: its children serialised.</summary>
        private static List<byte> FromDevice(ushort command, IEnumerable<byte> data)
        {
            // The handlers take serialised bytes, so the frame is built as a message with the
            // given command and data, then serialised.
            return new CLDMessage { Command = command, Data = data.ToList() }.Serialise(false);
        }

        private static List<byte> Int(int v)
        {
            // For example, 50 becomes 0x32 0x00 0x00 0x00.
            return ByteStuffing.PrimitiveToLittleArray(v);
        }

        private static int IntAt(List<byte> d, int offset)
        {
            // Reads the 4 bytes at offset as an int; GetRange throws if fewer than 4 bytes remain.
            return ByteStuffing.LittleArrayToPrimitive(d.GetRange(offset, 4), typeof(int));
        }

        [Fact]
        public void FileRefusedByTargetReportsFileError()
        {
            var states = new List<FileTransferStates>();
            // The send function is set before the transfer starts, so the begin request is
            // captured in sent.
            FileTransfer.SetSendMessageFunction(Capture);
            // Only failed state changes are recorded, so states collects errors alone.
            Support.Delegates.FileTransferStateChangedDelegate listener = (id, ok, st) => { if(!ok) states.Add(st); };
            FileTransfer.FileTransferStateChanged += listener;
            try
            {
                Guid id;
                FileTransfer.StartTransferFromStream(new MemoryStream(new byte[10]), false, "a.bin", "/tmp", out id, 16300);
                // The transfer number is the first int of the one message sent; the response must
                // repeat it to match this transfer.
                int number = IntAt(sent.Single().Data, 0);
                // The response carries the number followed by a status byte of 1, which the test
                // expects to end the transfer in FileError.
                FileTransfer.Handler(FromDevice((ushort)FileTransfer.ProtocolCommands.TransferBeginResponse, Int(number).Concat(new byte[] { 1 })));
                Assert.Equal(FileTransferStates.FileError, Assert.Single(states));
                // Still one message in sent: no data is sent after the refusal.
                Assert.Single(sent);
            }
            finally
            {
                FileTransfer.FileTransferStateChanged -= listener;
            }
        }

        /// <summary>
        /// Plays the device for a requested file: answers the request with length and hash, then
        /// each chunk request with the bytes asked for.
        /// </summary>
        private Tuple<string, byte[]> FetchFile(byte[] file, byte[] announcedHash)
        {
            // Stays null unless the handler passes the finished file on to the listener.
            Tuple<string, byte[]> received = null;
            FileTransfer.SetSendMessageFunction(Capture);
            FileTransfer.IncomingFileReceivedDelegate listener = (p, d) => received = Tuple.Create(p, d.ToArray());
            FileTransfer.IncomingFileReceived += listener;
            try
            {
                Assert.Equal(0, FileTransfer.RequestFileFromTarget("/storage/logs/CAN_log_summary.xml", false));
                int number = IntAt(sent.Single().Data, 0);
                // The response lays out the number, status 0, the file length and the announced
                // hash, in that order.
                FileTransfer.Handler(FromDevice((ushort)FileTransfer.ProtocolCommands.FileRequestResponse,
                    Int(number).Concat(new byte[] { 0 }).Concat(Int(file.Length)).Concat(announcedHash)));
                // Each round answers the last data request. It stops once the handler sends
                // something else, and after 10 rounds at most, so a handler that keeps asking
                // cannot loop forever.
                for(int i = 0; i < 10 && sent.Last().Command == (ushort)FileTransfer.ProtocolCommands.FileDataRequest; i++)
                {
                    // A data request holds the number at offset 0, the file offset at 4 and the
                    // byte count at 8.
                    int offset = IntAt(sent.Last().Data, 4);
                    int count = IntAt(sent.Last().Data, 8);
                    FileTransfer.Handler(FromDevice((ushort)FileTransfer.ProtocolCommands.FileData,
                        Int(number).Concat(Int(offset)).Concat(file.Skip(offset).Take(count))));
                }
                // After the last chunk the handler must close the request, whatever the hash check
                // decided.
                Assert.Equal((ushort)FileTransfer.ProtocolCommands.FileRequestComplete, sent.Last().Command);
                return received;
            }
            finally
            {
                FileTransfer.IncomingFileReceived -= listener;
            }
        }

        [Fact]
        public void FileFromTargetWithWrongHashIsNotHandedOn()
        {
            byte[] file = new byte[] { 1, 2, 3, 4 };
            // Sixteen zero bytes do not match the hash of the file, so the listener never fires
            // and FetchFile returns null.
            Assert.Null(FetchFile(file, new byte[16]));
            // Byte 4 is the first byte after the transfer number in the completion message; the
            // test expects 1 there when the hash is wrong.
            Assert.Equal(1, sent.Last().Data[4]);
        }

        [Fact]
        public void J1708FrameFromDeviceRaisesMessageWithDLAFlag()
        {
            var received = new List<Tuple<J1708Types.J1708Message, bool>>();
            J1708Messaging.J1708MessageReceivedDelegate listener = (m, dla) => received.Add(Tuple.Create(m, dla));
            J1708Messaging.J1708MessageReceived += listener;
            // The message timestamp comes from this function, so stubbing it to 1234 makes the
            // timestamp predictable.
            J1708Messaging.SetGetConnectionTimeFunction(() => 1234);
            try
            {
                // The test expects the DLA flag to be true for this frame. The checksum 0x50 is
                // the J1708 two's complement of the sum: 0x80 + 0x10 + 0x20 = 0xB0, and 0x100 −
                // 0xB0 = 0x50.
                J1708Messaging.Handler(FromDevice((ushort)J1708Messaging.ProtocolCommands.ReceiveJ1708Message, new byte[] { 0x01, 0x80, 0x10, 0x20, 0x50 }));
                var msg = received.Single();
                Assert.True(msg.Item2);
                Assert.Equal(0x80, msg.Item1.MessageIdentifier);
                Assert.Equal(new byte[] { 0x10, 0x20 }, msg.Item1.Data);
                Assert.True(msg.Item1.TestChecksum());
                Assert.Equal(1234u, msg.Item1.Timestamp);
            }
            finally
            {
                J1708Messaging.J1708MessageReceived -= listener;
            }
        }

        [Fact]
        public void J1708MessageIsSentWithPriorityAndCalculatedChecksum()
        {
            J1708Messaging.SetSendMessageFunction(Capture);
            var msg = new J1708Types.J1708Message { MessageIdentifier = 0x80, Priority = 8, Data = new List<byte> { 0x10, 0x20 } };
            J1708Messaging.SendJ1708Message(msg);
            CLDMessage m = sent.Single();
            Assert.Equal((ushort)J1708Messaging.ProtocolCommands.SendJ1708Message, m.Command);
            // The priority is sent first, then the MID and data, and the handler appends the
            // calculated checksum 0x50.
            Assert.Equal(new byte[] { 8, 0x80, 0x10, 0x20, 0x50 }, m.Data);
        }

        [Fact]
        public void ConfigurationStatusCarriesItsPhaseDataAndHasADescription()
        {
            var got = new List<Tuple<ConfigurationUpdateState, int>>();
            // The middle argument is dropped; only the state and the data value are kept.
            SystemConfiguration.ConfigurationUpdateStatusDelegate listener = (s, p, d) => got.Add(Tuple.Create(s, d));
            SystemConfiguration.ConfigurationUpdateStatus += listener;
            try
            {
                // UpdateOperationState.TransferringToRouter (5) at 50 percent.
                SystemConfiguration.Handler(FromDevice((ushort)SystemConfiguration.ProtocolCommands.UpdateConfigStatus, new byte[] { 5 }.Concat(Int(50))));
                Assert.Equal(Tuple.Create(ConfigurationUpdateState.GeneratingRoutingConfigAct, 50), got.Single());
                // The state must also have an entry in the description table that the utility
                // shows.
                Assert.Equal("Updating routing configuration", SystemProgramming.ConfigTransferStateLookup[got.Single().Item1]);
            }
            finally
            {
                SystemConfiguration.ConfigurationUpdateStatus -= listener;
            }
        }
    }
}
