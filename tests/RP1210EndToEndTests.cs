using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DriverInterop;
using Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared;
using Xunit;

namespace Seldelio.ZENDAVIK.Tests
{
    /// <summary>
    /// The RP1210 application's part through 010's ManagedDriverInterop, over the legacy pipe of the
    /// service as Program.cs starts it, to the device stand-in, which sends written frames back as
    /// received traffic while its Data Link Adapter bit is set.
    /// </summary>
    [Collection("Service")]
    public class RP1210EndToEndTests : IDisposable
    {
        private const int WAIT_ms = 5000;
        private const int QUIET_ms = 1500;

        private readonly ServiceFixture fixture;
        private readonly ManagedDriverInterop interop = new ManagedDriverInterop();
        private readonly List<short> clients = new List<short>();

        public RP1210EndToEndTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        public void Dispose()
        {
            // Disconnecting also wakes a read blocked on the client's queue.
            foreach (short client in clients)
            {
                interop.RP1210ClientDisconnect(client);
            }
            interop.Dispose();
            SetDataLinkAdapter(false);
        }

        #region Helpers
        private unsafe short Connect(string protocol)
        {
            fixed (byte* p = Encoding.ASCII.GetBytes(protocol + "\0"))
            {
                short client = interop.RP1210ClientConnect(1, (sbyte*)p, 0, 100, 0);
                Assert.InRange(client, (short)0, (short)127);
                clients.Add(client);
                return client;
            }
        }

        private unsafe short Send(short client, params byte[] message)
        {
            fixed (byte* p = message)
            {
                return interop.RP1210SendMessage(client, (sbyte*)p, (short)message.Length, 0, 0);
            }
        }

        private unsafe short Command(RP1210Parameters.Commands command, short client, params byte[] parameters)
        {
            fixed (byte* p = parameters)
            {
                return interop.RP1210SendCommand((short)command, client, (sbyte*)p, (short)parameters.Length);
            }
        }

        /// <summary>
        /// Reads (without blocking) until a message satisfies until or the time is up, and returns
        /// every message read.
        /// </summary>
        private unsafe List<byte[]> Read(short client, Func<byte[], bool> until, int timeoutMs = WAIT_ms)
        {
            var read = new List<byte[]>();
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                var buffer = new byte[2048];
                Task<short> task = Task.Run(() =>
                {
                    fixed (byte* p = buffer)
                    {
                        return interop.RP1210ReadMessage(client, (sbyte*)p, (short)buffer.Length, 0);
                    }
                });
                Assert.True(task.Wait(timeoutMs), "RP1210ReadMessage did not return");
                Assert.True(task.Result >= 0, "RP1210ReadMessage returned " + task.Result);
                if (task.Result == 0)
                {
                    Thread.Sleep(20);
                    continue;
                }
                byte[] message = buffer.Take(task.Result).ToArray();
                read.Add(message);
                if (until != null && until(message))
                {
                    break;
                }
            }
            return read;
        }

        /// <summary>
        /// Tells the device stand-in to set or clear its Data Link Adapter bit and waits until it
        /// has.
        /// </summary>
        private void SetDataLinkAdapter(bool on)
        {
            string line = "device: data link adapter " + (on ? "on" : "off");
            Func<int> count = () => { lock (fixture.DeviceOutput) { return fixture.DeviceOutput.Count(x => x == line); } };
            int before = count();
            fixture.DeviceCommand(on ? "dla on" : "dla off");
            Assert.True(ServiceFixture.WaitFor(() => count() > before), "the device did not switch its DLA bit");
        }

        /// <summary>
        /// A received J1939 message (echo off): timestamp, PGN (LSB first), priority, source,
        /// destination, data.
        /// </summary>
        private static bool IsJ1939(byte[] m, uint pgn, byte source, byte destination, int length)
        {
            return m.Length == 10 + length && (m[4] | (m[5] << 8) | (m[6] << 16)) == pgn && m[8] == source && m[9] == destination;
        }

        /// <summary>
        /// A received extended CAN frame: timestamp, [echo byte], extended flag, identifier (MSB
        /// first), data.
        /// </summary>
        private static uint CANIdentifier(byte[] m, bool echo)
        {
            int i = echo ? 5 : 4;
            Assert.Equal(1, m[i]);
            return (uint)((m[i + 1] << 24) | (m[i + 2] << 16) | (m[i + 3] << 8) | m[i + 4]);
        }
        #endregion

        [Fact]
        public void RawCANFramesWithFiltersAndEcho()
        {
            SetDataLinkAdapter(false);
            short sender = Connect("CAN:Channel=1");
            short receiver = Connect("CAN:Channel=1");
            byte[] frame1 = { 1, 0x18, 0xFE, 0xF1, 0x00, 1, 2, 3, 4, 5, 6, 7, 8 };
            byte[] frame2 = { 1, 0x18, 0xFE, 0xF2, 0x00, 9 };

            // A new client receives nothing until its filters pass.
            Assert.Equal(0, Send(sender, frame1));
            Assert.Empty(Read(receiver, null, QUIET_ms));

            // The sender passes everything and has echo on: its own frames come back with the echo
            // byte. The receiver passes only identifiers 0x..FEF1.. (inclusive filter).
            Assert.Equal(0, Command(RP1210Parameters.Commands.SetAllFiltersToPass, sender));
            Assert.Equal(0, Command(RP1210Parameters.Commands.ConfigureEcho, sender, 1));
            Assert.Equal(0, Command(RP1210Parameters.Commands.SetCANFiltering, receiver, 1, 0x00, 0xFF, 0xFF, 0x00, 0x00, 0xFE, 0xF1, 0x00));
            Assert.Equal(0, Send(sender, frame1));
            Assert.Equal(0, Send(sender, frame2));
            List<byte[]> own = Read(sender, m => CANIdentifier(m, true) == 0x18FEF200);
            Assert.Equal(new uint[] { 0x18FEF100, 0x18FEF200 }, own.Select(m => CANIdentifier(m, true)));
            Assert.Equal(4 + 1 + 1 + 4 + 8, own[0].Length);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, own[0].Skip(10));
            List<byte[]> passed = Read(receiver, null, QUIET_ms);
            Assert.Equal(new uint[] { 0x18FEF100 }, passed.Select(m => CANIdentifier(m, false)));

            // The same filter as exclusive discards what it matches.
            Assert.Equal(0, Command(RP1210Parameters.Commands.SetCANFilterType, receiver, (byte)RP1210Parameters.ProtocolFilterType.Exclusive));
            Assert.Equal(0, Send(sender, frame1));
            Assert.Equal(0, Send(sender, frame2));
            Assert.Equal(new uint[] { 0x18FEF200 }, Read(receiver, null, QUIET_ms).Select(m => CANIdentifier(m, false)));

            // Discarding all drops everything.
            Assert.Equal(0, Command(RP1210Parameters.Commands.SetAllFiltersToDiscard, receiver));
            Assert.Equal(0, Send(sender, frame2));
            Assert.Empty(Read(receiver, null, QUIET_ms));
        }

        [Fact]
        public void J1939AddressClaimShortAndTransportProtocolMessagesWithFilters()
        {
            // The transport protocol's frames reach the other controller application only as
            // traffic the device sends back.
            SetDataLinkAdapter(true);
            short sender = Connect("J1939:Channel=1");
            short receiver = Connect("J1939:Channel=1");
            byte[] name1 = { 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x80 };
            byte[] name2 = { 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x80 };
            Assert.Equal(0, Command(RP1210Parameters.Commands.ProtectJ1939Address, sender, new byte[] { 0x20 }.Concat(name1).ToArray()));
            Assert.Equal(0, Command(RP1210Parameters.Commands.ProtectJ1939Address, receiver, new byte[] { 0x30 }.Concat(name2).ToArray()));
            Assert.Equal(0, Command(RP1210Parameters.Commands.SetAllFiltersToPass, receiver));

            // Short message to 0x30 (PGN 0xEF00, priority 6).
            Assert.Equal(0, Send(sender, 0x00, 0xEF, 0x00, 0x06, 0x20, 0x30, 0xA1, 0xA2, 0xA3));
            Assert.Contains(Read(receiver, m => IsJ1939(m, 0xEF00, 0x20, 0x30, 3)), m => IsJ1939(m, 0xEF00, 0x20, 0x30, 3));

            // 20 bytes broadcast through BAM (PGN 0xFEF1).
            byte[] bam = new byte[] { 0xF1, 0xFE, 0x00, 0x86, 0x20, 0xFF }.Concat(Enumerable.Range(1, 20).Select(i => (byte)i)).ToArray();
            Assert.Equal(0, Send(sender, bam));
            byte[] gotBam = Read(receiver, m => IsJ1939(m, 0xFEF1, 0x20, 0xFF, 20)).LastOrDefault();
            Assert.True(gotBam != null && IsJ1939(gotBam, 0xFEF1, 0x20, 0xFF, 20), "the BAM message did not arrive");
            Assert.Equal(bam.Skip(6), gotBam.Skip(10));

            // 30 bytes to 0x30 through RTS/CTS (PGN 0xEF00).
            byte[] rts = new byte[] { 0x00, 0xEF, 0x00, 0x06, 0x20, 0x30 }.Concat(Enumerable.Range(100, 30).Select(i => (byte)i)).ToArray();
            Assert.Equal(0, Send(sender, rts));
            byte[] gotRts = Read(receiver, m => IsJ1939(m, 0xEF00, 0x20, 0x30, 30)).LastOrDefault();
            Assert.True(gotRts != null && IsJ1939(gotRts, 0xEF00, 0x20, 0x30, 30), "the RTS/CTS message did not arrive");
            Assert.Equal(rts.Skip(6), gotRts.Skip(10));

            // A PGN filter passes only that PGN.
            Assert.Equal(0, Command(RP1210Parameters.Commands.SetJ1939Filtering, receiver, 0x01, 0x00, 0xEF, 0x00, 0, 0, 0));
            Assert.Equal(0, Send(sender, 0xF1, 0xFE, 0x00, 0x06, 0x20, 0xFF, 0xB1));
            Assert.Equal(0, Send(sender, 0x00, 0xEF, 0x00, 0x06, 0x20, 0x30, 0xC1));
            List<byte[]> filtered = Read(receiver, null, QUIET_ms);
            Assert.Contains(filtered, m => IsJ1939(m, 0xEF00, 0x20, 0x30, 1));
            Assert.All(filtered, m => Assert.Equal(0xEF00, m[4] | (m[5] << 8) | (m[6] << 16)));

            // Only the protected address is released; after that long messages need a new claim.
            Assert.Equal(227, Command(RP1210Parameters.Commands.ReleaseJ1939Address, sender, 0x21));
            Assert.Equal(0, Command(RP1210Parameters.Commands.ReleaseJ1939Address, sender, 0x20));
            Assert.Equal(157, Send(sender, rts));
        }

        [Fact]
        public void J1708MessagesWithTheirChecksum()
        {
            SetDataLinkAdapter(false);
            short sender = Connect("J1708");
            short receiver = Connect("J1708");
            Assert.Equal(0, Command(RP1210Parameters.Commands.SetAllFiltersToPass, receiver));

            // Priority 8, MID 0x80, data 0x10 0x20: the checksum is calculated for the sender and
            // checked, then dropped, for the receiver (converted mode).
            Assert.Equal(0, Send(sender, 8, 0x80, 0x10, 0x20));
            byte[] converted = Read(receiver, m => true).Single();
            Assert.Equal(new byte[] { 0x80, 0x10, 0x20 }, converted.Skip(4));

            // In raw mode the receiver gets the checksum too.
            Assert.Equal(0, Command(RP1210Parameters.Commands.SetJ1798Mode, receiver, (byte)RP1210Parameters.J1708Mode.Raw));
            Assert.Equal(0, Send(sender, 8, 0x80, 0x10, 0x20));
            Assert.Equal(new byte[] { 0x80, 0x10, 0x20, 0x50 }, Read(receiver, m => true).Single().Skip(4));

            // A raw sender gives its own checksum; a wrong one is dropped by a converted receiver.
            Assert.Equal(0, Command(RP1210Parameters.Commands.SetJ1798Mode, receiver, (byte)RP1210Parameters.J1708Mode.Converted));
            Assert.Equal(0, Command(RP1210Parameters.Commands.SetJ1798Mode, sender, (byte)RP1210Parameters.J1708Mode.Raw));
            Assert.Equal(0, Send(sender, 8, 0x80, 0x10, 0x20, 0x51));
            Assert.Empty(Read(receiver, null, QUIET_ms));
        }

        [Fact]
        public void ReceivedTrafficReachesClientsOnlyWhileTheDataLinkAdapterBitIsSet()
        {
            short client = Connect("J1708");
            Assert.Equal(0, Command(RP1210Parameters.Commands.SetAllFiltersToPass, client));

            // A J1708 client is not sent its own messages by the server: what it reads is what the
            // device sent back as received traffic.
            SetDataLinkAdapter(false);
            Assert.Equal(0, Send(client, 8, 0x81, 0x01));
            Assert.Empty(Read(client, null, QUIET_ms));

            SetDataLinkAdapter(true);
            Assert.Equal(0, Send(client, 8, 0x81, 0x02));
            Assert.Equal(new byte[] { 0x81, 0x02 }, Read(client, m => true).Single().Skip(4));
        }
    }
}
