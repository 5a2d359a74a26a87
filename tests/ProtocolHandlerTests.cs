using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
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

        private int Capture(CLDMessage m, bool secure)
        {
            sent.AddRange(m.ChildMessages);
            return 0;
        }

        /// <summary>The payload of a root message from the device: its children serialised.</summary>
        private static List<byte> FromDevice(ushort command, IEnumerable<byte> data)
        {
            return new CLDMessage { Command = command, Data = data.ToList() }.Serialise(false);
        }

        private static List<byte> Int(int v)
        {
            return ByteStuffing.PrimitiveToLittleArray(v);
        }

        private static int IntAt(List<byte> d, int offset)
        {
            return ByteStuffing.LittleArrayToPrimitive(d.GetRange(offset, 4), typeof(int));
        }

        [Fact]
        public void FileToTargetGoesInAcknowledgedChunksAndReportsCompletion()
        {
            byte[] file = Enumerable.Range(0, 40000).Select(i => (byte)(i * 7)).ToArray();
            var states = new List<Tuple<Guid, bool, FileTransferStates>>();
            FileTransfer.SetSendMessageFunction(Capture);
            Support.Delegates.FileTransferStateChangedDelegate listener = (id, ok, st) => states.Add(Tuple.Create(id, ok, st));
            FileTransfer.FileTransferStateChanged += listener;
            try
            {
                Guid id;
                Assert.Equal(0, FileTransfer.StartTransferFromStream(new MemoryStream(file), true, "cfg.xml", "/storage/cfg/", out id, 16300));
                CLDMessage begin = sent.Single();
                Assert.Equal((ushort)FileTransfer.ProtocolCommands.TransferBegin, begin.Command);
                int number = IntAt(begin.Data, 0);
                Assert.Equal(1, begin.Data[4]);
                Assert.Equal(40000, IntAt(begin.Data, 5));
                Assert.Equal(MD5.Create().ComputeHash(file), begin.Data.GetRange(9, 16));
                Assert.Equal("/storage/cfg/cfg.xml\0", System.Text.Encoding.ASCII.GetString(begin.Data.GetRange(25, begin.Data.Count - 25).ToArray()));
                Assert.True(FileTransfer.IsTransferInProgress());

                sent.Clear();
                FileTransfer.Handler(FromDevice((ushort)FileTransfer.ProtocolCommands.TransferBeginResponse, Int(number).Concat(new byte[] { 0 })));
                FileTransfer.Handler(FromDevice((ushort)FileTransfer.ProtocolCommands.TransferDataAck, Int(number).Concat(Int(16300))));
                FileTransfer.Handler(FromDevice((ushort)FileTransfer.ProtocolCommands.TransferDataAck, Int(number).Concat(Int(32600))));
                FileTransfer.Handler(FromDevice((ushort)FileTransfer.ProtocolCommands.TransferDataAck, Int(number).Concat(Int(40000))));
                Assert.Equal(new[] { 0, 16300, 32600 }, sent.Select(m => IntAt(m.Data, 4)));
                Assert.Equal(new[] { 16300, 16300, 7400 }, sent.Select(m => m.Data.Count - 8));
                Assert.Equal(file, sent.SelectMany(m => m.Data.Skip(8)));
                Assert.Empty(states);

                FileTransfer.Handler(FromDevice((ushort)FileTransfer.ProtocolCommands.TransferComplete, Int(number).Concat(new byte[] { 0 })));
                Assert.Equal(Tuple.Create(id, true, FileTransferStates.TransferComplete), states.Single());
                Assert.False(FileTransfer.IsTransferInProgress());
            }
            finally
            {
                FileTransfer.FileTransferStateChanged -= listener;
            }
        }

        [Fact]
        public void FileRefusedByTargetReportsFileError()
        {
            var states = new List<FileTransferStates>();
            FileTransfer.SetSendMessageFunction(Capture);
            Support.Delegates.FileTransferStateChangedDelegate listener = (id, ok, st) => { if(!ok) states.Add(st); };
            FileTransfer.FileTransferStateChanged += listener;
            try
            {
                Guid id;
                FileTransfer.StartTransferFromStream(new MemoryStream(new byte[10]), false, "a.bin", "/tmp", out id, 16300);
                int number = IntAt(sent.Single().Data, 0);
                FileTransfer.Handler(FromDevice((ushort)FileTransfer.ProtocolCommands.TransferBeginResponse, Int(number).Concat(new byte[] { 1 })));
                Assert.Equal(FileTransferStates.FileError, Assert.Single(states));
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
            Tuple<string, byte[]> received = null;
            FileTransfer.SetSendMessageFunction(Capture);
            FileTransfer.IncomingFileReceivedDelegate listener = (p, d) => received = Tuple.Create(p, d.ToArray());
            FileTransfer.IncomingFileReceived += listener;
            try
            {
                Assert.Equal(0, FileTransfer.RequestFileFromTarget("/storage/logs/CAN_log_summary.xml", false));
                int number = IntAt(sent.Single().Data, 0);
                FileTransfer.Handler(FromDevice((ushort)FileTransfer.ProtocolCommands.FileRequestResponse,
                    Int(number).Concat(new byte[] { 0 }).Concat(Int(file.Length)).Concat(announcedHash)));
                for(int i = 0; i < 10 && sent.Last().Command == (ushort)FileTransfer.ProtocolCommands.FileDataRequest; i++)
                {
                    int offset = IntAt(sent.Last().Data, 4);
                    int count = IntAt(sent.Last().Data, 8);
                    FileTransfer.Handler(FromDevice((ushort)FileTransfer.ProtocolCommands.FileData,
                        Int(number).Concat(Int(offset)).Concat(file.Skip(offset).Take(count))));
                }
                Assert.Equal((ushort)FileTransfer.ProtocolCommands.FileRequestComplete, sent.Last().Command);
                return received;
            }
            finally
            {
                FileTransfer.IncomingFileReceived -= listener;
            }
        }

        [Fact]
        public void FileFromTargetIsAskedForInChunksAndHandedOnWhole()
        {
            byte[] file = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
            Tuple<string, byte[]> received = FetchFile(file, MD5.Create().ComputeHash(file));
            Assert.Equal(new[] { 0, 16300 }, sent.Where(m => m.Command == (ushort)FileTransfer.ProtocolCommands.FileDataRequest).Select(m => IntAt(m.Data, 4)));
            Assert.Equal(0, sent.Last().Data[4]);
            Assert.Equal("/storage/logs/CAN_log_summary.xml", received.Item1);
            Assert.Equal(file, received.Item2);
        }

        [Fact]
        public void FileFromTargetWithWrongHashIsNotHandedOn()
        {
            byte[] file = new byte[] { 1, 2, 3, 4 };
            Assert.Null(FetchFile(file, new byte[16]));
            Assert.Equal(1, sent.Last().Data[4]);
        }

        [Fact]
        public void J1708FrameFromDeviceRaisesMessageWithDLAFlag()
        {
            var received = new List<Tuple<J1708Types.J1708Message, bool>>();
            J1708Messaging.J1708MessageReceivedDelegate listener = (m, dla) => received.Add(Tuple.Create(m, dla));
            J1708Messaging.J1708MessageReceived += listener;
            J1708Messaging.SetGetConnectionTimeFunction(() => 1234);
            try
            {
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
            Assert.Equal(new byte[] { 8, 0x80, 0x10, 0x20, 0x50 }, m.Data);
        }

        [Fact]
        public void LogInfoFromDeviceRaisesLogInfoReceived()
        {
            LogInfoData got = null;
            CoreLogType gotType = CoreLogType.Unknown;
            Logging.LogInfoReceivedDelegate listener = (t, i, d) => { gotType = t; got = d; };
            Logging.LogInfoReceived += listener;
            try
            {
                Logging.Handler(FromDevice((ushort)Logging.ProtocolCommands.LogInfo,
                    new byte[] { (byte)CoreLogType.Fault, (byte)LogInfoType.LogCount }.Concat(Int(42)).Concat(Int(7))));
                Assert.Equal(CoreLogType.Fault, gotType);
                Assert.Equal(42u, got.LogCount);
                Assert.Equal(7u, got.FirstLogNumber);
            }
            finally
            {
                Logging.LogInfoReceived -= listener;
            }
        }

        [Fact]
        public void ConfigurationStatusCarriesItsPhaseDataAndHasADescription()
        {
            var got = new List<Tuple<ConfigurationUpdateState, int>>();
            SystemConfiguration.ConfigurationUpdateStatusDelegate listener = (s, p, d) => got.Add(Tuple.Create(s, d));
            SystemConfiguration.ConfigurationUpdateStatus += listener;
            try
            {
                // UpdateOperationState.TransferringToRouter (5) at 50 percent.
                SystemConfiguration.Handler(FromDevice((ushort)SystemConfiguration.ProtocolCommands.UpdateConfigStatus, new byte[] { 5 }.Concat(Int(50))));
                Assert.Equal(Tuple.Create(ConfigurationUpdateState.GeneratingRoutingConfigAct, 50), got.Single());
                Assert.Equal("Updating routing configuration", SystemProgramming.ConfigTransferStateLookup[got.Single().Item1]);
            }
            finally
            {
                SystemConfiguration.ConfigurationUpdateStatus -= listener;
            }
        }
    }
}
