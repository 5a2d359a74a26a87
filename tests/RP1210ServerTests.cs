/*
 * Exercises the RP1210 server through its public calls, with delegates standing in for the adapter
 * so that sent CAN frames, sent J1708 messages and data subscriptions can be inspected. Each test
 * connects clients through Connect, which picks polled or event delivery, and then sets filters.
 * It feeds bus traffic in through AcceptCANMessage or AcceptJ1708Message. It then reads the
 * results back through the read helpers or the callback. Work the server does off the calling
 * thread is awaited with WaitFor or with timed takes from sentFrames. Dispose shuts the server
 * down after each test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Seldelio.ZENDAVIK.CAN.Types;
using Seldelio.ZENDAVIK.DriverSuite.RP1210.Server;
using Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.J1708.Types;
using Seldelio.ZENDAVIK.J1939.Types;
using Seldelio.ZENDAVIK.Support.Types;
using Xunit;

namespace Seldelio.ZENDAVIK.Tests
{
    /// <summary>
    /// The RP1210 server as the XAPI server builds it, with the adapter's side recorded: what it
    /// sends and which data it subscribes; received traffic is handed in through Accept*.
    /// </summary>
    public class RP1210ServerTests : IDisposable
    {
        /// <summary>
        /// Upper bound, in milliseconds, for every wait on the server; a test that waits this long
        /// fails on its next assertion rather than hanging.
        /// </summary>
        private const int WaitMs = 5000;

        private readonly RP1210Server server;
        /// <summary>
        /// A blocking collection so that tests can TryTake a frame with a timeout while the server
        /// adds frames from its own side.
        /// </summary>
        private readonly BlockingCollection<Tuple<CANFrame, TargetCANBus, bool>> sentFrames = new BlockingCollection<Tuple<CANFrame, TargetCANBus, bool>>();
        private readonly List<J1708Types.J1708Message> sentJ1708 = new List<J1708Types.J1708Message>();
        /// <summary>
        /// Records subscription changes in call order as "+type" or "-type", so a test can compare
        /// the whole sequence or check its last entry.
        /// </summary>
        private readonly List<string> subscriptions = new List<string>();

        public RP1210ServerTests()
        {
            // The batch-send delegate flattens each (frame, flag) pair into sentFrames under the
            // one bus, so single and batched sends look alike to the assertions.
            server = new RP1210Server(
                (cf, bus, loopback) => sentFrames.Add(Tuple.Create(cf, bus, loopback)),
                (cfs, bus) => { foreach (var cf in cfs) sentFrames.Add(Tuple.Create(cf.Item1, bus, cf.Item2)); },
                msg => { lock (sentJ1708) sentJ1708.Add(msg); },
                () => true,
                (type, id) => { lock (subscriptions) subscriptions.Add("+" + type); },
                (type, id) => { lock (subscriptions) subscriptions.Add("-" + type); },
                new SystemSettings(),
                () => 1234);
        }

        public void Dispose()
        {
            server.Shutdown();
        }

        private short Connect(RP1210Parameters.ConnectionProtocol protocol, RP1210Server.CallbackObject callback = null)
        {
            var ci = new XAPIConnectionInfo();
            ci.Legacy.Protocol = protocol;
            // A null callback selects Poll mode and a given callback selects Event mode, so tests
            // that read with Read* connect without a callback.
            short id = server.AddClient(ci, 100, callback == null ? RP1210Parameters.ReceiveMode.Poll : RP1210Parameters.ReceiveMode.Event, callback);
            // Every client id this helper hands out must lie within 0 to 127.
            Assert.InRange(id, (short)0, (short)127);
            return id;
        }

        private static CANFrame Frame(uint id, CANFrameType type = CANFrameType.Extended, TargetCANBus bus = TargetCANBus.Primary)
        {
            var cf = new CANFrame { Identifier = id, FrameType = type, DLC = 3 };
            cf.Data[0] = 1; cf.Data[1] = 2; cf.Data[2] = 3;
            cf.BusId = bus;
            return cf;
        }

        private static CANFrame J1939Frame(uint pgn, byte sa)
        {
            var msg = new J1939Message { Priority = 6, SourceAddress = sa, PGN = pgn, Data = new List<byte> { 1, 2, 3, 4, 5, 6, 7, 8 } };
            var cf = msg.ToCANFrame();
            cf.BusId = TargetCANBus.Primary;
            return cf;
        }

        private List<CANFrame> ReadAllCAN(short clientId)
        {
            var result = new List<CANFrame>();
            short rv;
            bool read;
            CANFrame cf;
            // Drains the client's queue until the server returns null, so the list holds
            // everything queued at the moment of the call.
            while ((cf = server.ReadCANMessage(clientId, out rv, out read)) != null)
            {
                // Each frame that is returned must come with a return value of 0.
                Assert.Equal(0, rv);
                result.Add(cf);
            }
            return result;
        }

        /// <summary>
        /// Like ReadAllCAN but drains J1939 messages, and it does not check the return value.
        /// </summary>
        private List<J1939Message> ReadAllJ1939(short clientId)
        {
            var result = new List<J1939Message>();
            short rv;
            bool read;
            J1939Message msg;
            while ((msg = server.ReadJ1939Message(clientId, out rv, out read)) != null)
            {
                result.Add(msg);
            }
            return result;
        }

        private static T WaitFor<T>(Func<T> get, Func<T, bool> done) where T : class
        {
            var until = DateTime.UtcNow.AddMilliseconds(WaitMs);
            T value;
            // The condition is checked before the deadline, so a value that is ready is returned
            // at once; after WaitMs the last fetched value is returned even if it fails the
            // condition.
            while (!done(value = get()) && DateTime.UtcNow < until)
            {
                Thread.Sleep(10);
            }
            return value;
        }

        [Fact]
        public void ClientConnectsReceivesThroughItsCallbackAndDisconnects()
        {
            var received = new BlockingCollection<Tuple<CANFrame, short>>();
            var callback = new RP1210Server.CallbackObject { ReceiveCANMessage = (cf, id) => received.Add(Tuple.Create(cf, id)) };

            short first = Connect(RP1210Parameters.ConnectionProtocol.CAN, callback);
            short second = Connect(RP1210Parameters.ConnectionProtocol.J1708);
            Assert.NotEqual(first, second);
            // The first CAN client adds the RawCAN subscription and the J1708 client adds
            // RawJ1708, in connect order.
            Assert.Equal(new[] { "+RawCAN", "+RawJ1708" }, subscriptions);
            Assert.Equal(0, server.SetAllFiltersToPass(first));

            server.AcceptCANMessage(Frame(0x18FEF100));
            Tuple<CANFrame, short> got;
            Assert.True(received.TryTake(out got, WaitMs));
            Assert.Equal(first, got.Item2);
            Assert.Equal(0x18FEF100u, got.Item1.Identifier);

            // Removing an id that is already gone returns 0x81 instead of 0, and it adds no second
            // "-RawCAN".
            Assert.Equal(0, server.RemoveClient(first));
            Assert.Equal(0x81, server.RemoveClient(first));
            Assert.Equal("-RawCAN", subscriptions.Last());
            // Only the J1708 client is left connected.
            Assert.Equal(1, server.GetStatus().NumClients);
        }

        [Fact]
        public void CANFiltersPassAndDiscard()
        {
            short pass = Connect(RP1210Parameters.ConnectionProtocol.CAN);
            short discard = Connect(RP1210Parameters.ConnectionProtocol.CAN);
            // Mask 0xFFFF00 with value 0xFEF100: for 0x18FEF100, 0x18FEF100 & 0xFFFF00 = 0xFEF100
            // and it matches; for 0x18FEF200 the result is 0xFEF200 and it does not.
            server.SetCANFiltering(pass, CANFrameType.Extended, 0xFFFF00, 0xFEF100);
            server.SetCANFiltering(discard, CANFrameType.Extended, 0xFFFF00, 0xFEF100);
            // The same filter is switched to Exclusive, so this client receives exactly what the
            // other client does not.
            server.SetFilterMode(discard, RP1210Parameters.ProtocolFilterType.Exclusive);

            server.AcceptCANMessage(Frame(0x18FEF100));
            server.AcceptCANMessage(Frame(0x18FEF200));
            server.AcceptCANMessage(Frame(0x123, CANFrameType.Standard));

            // The standard frame 0x123 fails the extended-type filter, so only the one matching
            // extended frame passes.
            Assert.Equal(new uint[] { 0x18FEF100 }, ReadAllCAN(pass).Select(f => f.Identifier));
            Assert.Equal(new uint[] { 0x18FEF200, 0x123 }, ReadAllCAN(discard).Select(f => f.Identifier));
        }

        [Fact]
        public void J1708SendReachesTheAdapterAndTheOtherClientWithItsChecksum()
        {
            short sender = Connect(RP1210Parameters.ConnectionProtocol.J1708);
            short other = Connect(RP1210Parameters.ConnectionProtocol.J1708);
            server.SetAllFiltersToPass(sender);
            server.SetAllFiltersToPass(other);
            var msg = new J1708Types.J1708Message { MessageIdentifier = 0x80, Data = new List<byte> { 0x54, 0x02 } };
            // The checksum is set before sending so the echoed copy can be compared with it
            // through TestChecksum.
            msg.Checksum = msg.CalculateChecksum();

            Assert.Equal(0, server.SendJ1708Message(sender, msg));

            // The send goes to the adapter exactly once.
            Assert.Equal(0x80, sentJ1708.Single().MessageIdentifier);
            short rv;
            bool read;
            // The echo to the other client may arrive after SendJ1708Message returns, so it is
            // polled.
            var echoed = WaitFor(() => server.ReadJ1708Message(other, out rv, out read), m => m != null);
            Assert.NotNull(echoed);
            Assert.True(echoed.TestChecksum());
            Assert.Equal(msg.Data, echoed.Data);
            // The sender does not receive its own message back.
            Assert.Null(server.ReadJ1708Message(sender, out rv, out read));

            // Received from the bus: both clients get it, its checksum as it came.
            var fromBus = new J1708Types.J1708Message { MessageIdentifier = 0x81, Data = new List<byte> { 0x10 } };
            fromBus.Checksum = fromBus.CalculateChecksum();
            server.AcceptJ1708Message(fromBus);
            // A message accepted from the bus reaches both clients, the sender included.
            Assert.True(server.ReadJ1708Message(sender, out rv, out read).TestChecksum());
            Assert.Equal(0x81, server.ReadJ1708Message(other, out rv, out read).MessageIdentifier);
        }

        [Fact]
        public void SentCANFrameIsEchoedToTheOtherClientsOnItsBus()
        {
            short sender = Connect(RP1210Parameters.ConnectionProtocol.CAN);
            short other = Connect(RP1210Parameters.ConnectionProtocol.CAN);
            server.SetAllFiltersToPass(other);
            // As it comes from the RP1210 client: no bus of its own.
            var cf = new CANFrame { Identifier = 0x321, FrameType = CANFrameType.Standard, DLC = 1 };

            // The frame has no BusId set, and the server sends it on Primary with the third tuple
            // flag true.
            Assert.Equal(0, server.SendCANMessage(sender, cf));

            Tuple<CANFrame, TargetCANBus, bool> sent;
            Assert.True(sentFrames.TryTake(out sent, WaitMs));
            Assert.Equal(TargetCANBus.Primary, sent.Item2);
            Assert.True(sent.Item3);
            // Only the other client's queue is read; the sender has no pass-all filter set.
            var echoed = WaitFor(() => ReadAllCAN(other), l => l.Count > 0);
            Assert.Equal(new uint[] { 0x321 }, echoed.Select(f => f.Identifier));
        }

        [Fact]
        public void J1939ClientClaimsAndItsShortAndLongSendsReachTheOtherClient()
        {
            short sender = Connect(RP1210Parameters.ConnectionProtocol.J1939);
            short other = Connect(RP1210Parameters.ConnectionProtocol.J1939);
            server.SetAllFiltersToPass(other);
            var name = new J1939Name { ArbAddressCapable = 1, Function = 0x81, IdentityNumber = 7 };
            // Protecting an address sends a claim frame carrying the name's serialised bytes.
            Assert.Equal(0, server.ProtectJ1939Address(sender, 0x80, name));
            Tuple<CANFrame, TargetCANBus, bool> claim;
            Assert.True(sentFrames.TryTake(out claim, WaitMs));
            // The low two bytes of the identifier are FF and 80, the latter being the protected
            // address 0x80.
            Assert.Equal(0x98EEFF80u, claim.Item1.Identifier);
            Assert.Equal(name.Serialise(), claim.Item1.Data);

            var shortMsg = new J1939Message { Priority = 6, SourceAddress = 0x80, PGN = 0xFEF1, Data = new List<byte> { 1, 2, 3 } };
            var longMsg = new J1939Message { Priority = 6, SourceAddress = 0x80, PGN = 0xFEEC, Data = Enumerable.Range(0, 20).Select(i => (byte)i).ToList() };
            Assert.Equal(0, server.SendJ1939Message(sender, shortMsg));
            // 20 data bytes are more than one 8-byte frame holds, so this send takes the
            // multi-packet path.
            Assert.Equal(0, server.SendJ1939Message(sender, longMsg));

            var got = new List<J1939Message>();
            // Messages are collected across polls because each ReadAllJ1939 call drains the queue.
            WaitFor(() => { got.AddRange(ReadAllJ1939(other)); return got; }, l => l.Count >= 2);
            // Arrival order between the short and the long message is not fixed, so the PGNs are
            // sorted before comparing.
            Assert.Equal(new uint[] { 0xFEEC, 0xFEF1 }, got.Select(m => m.PGN).OrderBy(p => p));
            Assert.Equal(new byte[] { 1, 2, 3 }, got.Single(m => m.PGN == 0xFEF1).Data);
            Assert.Equal(longMsg.Data, got.Single(m => m.PGN == 0xFEEC).Data);
            // BAM and 3 data packets went to the adapter.
            Func<Tuple<CANFrame, TargetCANBus, bool>, bool> isData = f => (f.Item1.Identifier & 0xFFFF00) == 0xEBFF00;
            // 20 bytes at 7 data bytes per packet need ceil(20/7) = 3 packets, each carrying 0xEB
            // in the PGN byte and 0xFF as destination.
            Assert.Equal(3, WaitFor(() => sentFrames.ToList(), l => l.Count(isData) == 3).Count(isData));
        }

        [Fact]
        public void TargetReconnectionClaimsTheClientAddressesAgain()
        {
            short id = Connect(RP1210Parameters.ConnectionProtocol.J1939);
            server.ProtectJ1939Address(id, 0x80, new J1939Name { ArbAddressCapable = 1, IdentityNumber = 7 });
            Tuple<CANFrame, TargetCANBus, bool> claim;
            Assert.True(sentFrames.TryTake(out claim, WaitMs));

            server.NotifyTargetConnectionStateChanged(false);
            // With the target disconnected, no claim is sent within 100 ms.
            Assert.False(sentFrames.TryTake(out claim, 100));
            server.NotifyTargetConnectionStateChanged(true);
            // Reconnecting sends the claim for the address the client protected earlier.
            Assert.True(sentFrames.TryTake(out claim, WaitMs));
            Assert.Equal(0x98EEFF80u, claim.Item1.Identifier);
        }

        [Fact]
        public void MessagesReceivedCountsEachDeliveredFrameOnce()
        {
            var ci = new XAPIConnectionInfo();
            ci.Legacy.Protocol = RP1210Parameters.ConnectionProtocol.CAN;
            // AddClient is called directly, not through Connect, so the test keeps ci and can read
            // its counters afterwards.
            short id = server.AddClient(ci, 100, RP1210Parameters.ReceiveMode.Poll, null);
            server.SetCANFiltering(id, CANFrameType.Extended, 0xFFFF00, 0xFEF100);

            server.AcceptCANMessage(Frame(0x18FEF100));
            server.AcceptCANMessage(Frame(0x18FEF200));

            // Of the two frames accepted, only 0x18FEF100 passes the filter, so the count is 1.
            Assert.Equal(1ul, ci.Legacy.CAN.MessagesReceived);
        }

        [Fact]
        public void J1939DiscardFiltersDropWhatAnyFilterMatches()
        {
            short id = Connect(RP1210Parameters.ConnectionProtocol.J1939);
            foreach (uint pgn in new uint[] { 0xFEF1, 0xFEF2 })
            {
                server.SetJ1939Filtering(id, new RP1210Parameters.J1939Filter { PGN = pgn, FilterPGN = true });
            }
            // In Exclusive mode a message is dropped when any one of the filters matches it, not
            // only when all of them match.
            server.SetFilterMode(id, RP1210Parameters.ProtocolFilterType.Exclusive);

            foreach (uint pgn in new uint[] { 0xFEF1, 0xFEF2, 0xFEF3 })
            {
                server.AcceptCANMessage(J1939Frame(pgn, 0x10));
            }

            Assert.Equal(new uint[] { 0xFEF3 }, ReadAllJ1939(id).Select(m => m.PGN));
        }

        [Fact]
        public void J1939ClientKeepsRawCANWhenTheLastCANClientLeaves()
        {
            short j1939 = Connect(RP1210Parameters.ConnectionProtocol.J1939);
            short can = Connect(RP1210Parameters.ConnectionProtocol.CAN);
            server.SetAllFiltersToPass(j1939);

            // The J1939 client still needs raw CAN frames, so removing the last CAN client must
            // leave the RawCAN subscription in place.
            server.RemoveClient(can);
            server.AcceptCANMessage(J1939Frame(0xFEF1, 0x10));

            Assert.DoesNotContain("-RawCAN", subscriptions);
            Assert.Equal(new uint[] { 0xFEF1 }, ReadAllJ1939(j1939).Select(m => m.PGN));
        }

        [Fact]
        public void ReleasingASharedAddressKeepsItForTheOtherClient()
        {
            short first = Connect(RP1210Parameters.ConnectionProtocol.J1939);
            short second = Connect(RP1210Parameters.ConnectionProtocol.J1939);
            var name = new J1939Name { ArbAddressCapable = 1, Function = 0x81, IdentityNumber = 7 };
            Assert.Equal(0, server.ProtectJ1939Address(first, 0x80, name));
            // Both clients protect the same address under the same name, and both calls return 0.
            Assert.Equal(0, server.ProtectJ1939Address(second, 0x80, name));

            Assert.Equal(0, server.ReleaseJ1939Address(first, 0x80));

            var longMsg = new J1939Message { Priority = 6, SourceAddress = 0x80, PGN = 0xFEEC, Data = Enumerable.Repeat((byte)0x55, 20).ToList() };
            // The long send from the second client still returns 0 after the first client releases
            // the shared address.
            Assert.Equal(0, server.SendJ1939Message(second, longMsg));
        }
    }
}
