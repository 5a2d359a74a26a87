/*
 * Tests J1939 stacks by wiring several of them to an in-memory bus and checking the frames and
 * messages that result. VirtualBus queues every frame a stack sends; a single pump thread records
 * it in Seen and then posts it to every other stack, so each test sees one ordered transcript of
 * bus traffic. Tests add nodes, claim addresses, send messages, and then poll Seen, Reposts or a
 * per-stack receive queue until a condition holds or WaitMs passes. Each test gets a fresh bus
 * through the class constructor, and Dispose shuts the nodes down before stopping the pump.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Seldelio.ZENDAVIK.CAN.Types;
using Seldelio.ZENDAVIK.J1939.Stack;
using Seldelio.ZENDAVIK.J1939.Types;
using Seldelio.ZENDAVIK.Support.Types;
using Xunit;

namespace Seldelio.ZENDAVIK.Tests
{
    /// <summary>
    /// J1939 stacks joined as the RP1210 server joins its stack: the send delegates put frames on a
    /// shared bus, and frames coming off the bus go into the other stacks' PostRawMessage.
    /// </summary>
    public class J1939StackTests : IDisposable
    {
        /// <summary>
        /// Upper bound for every wait in these tests, so a failing test ends after about five
        /// seconds instead of hanging.
        /// </summary>
        private const int WaitMs = 5000;

        /// <summary>
        /// A loopback bus: frames sent by one node reach every other node on a pump thread, as
        /// received frames from a device would.
        /// </summary>
        private class VirtualBus : IDisposable
        {
            /// <summary>
            /// Each entry pairs the sending stack, or null for a frame the test injects, with the
            /// frame; the pump uses the sender to skip echoing a frame back to its origin.
            /// </summary>
            private readonly BlockingCollection<Tuple<object, CANFrame>> pending = new BlockingCollection<Tuple<object, CANFrame>>();
            private readonly List<J1939Stack> nodes = new List<J1939Stack>();
            private readonly Thread pump;
            /// <summary>
            /// Every frame in the order the pump took it off the queue, including frames the test
            /// injects; it is read under its own lock because the pump writes it concurrently.
            /// </summary>
            public readonly List<CANFrame> Seen = new List<CANFrame>();
            /// <summary>
            /// What the stacks hand to their repost delegate, with the attributes they pass along
            /// with it.
            /// </summary>
            public readonly List<Tuple<J1939Message, J1939MessageAttributes>> Reposts = new List<Tuple<J1939Message, J1939MessageAttributes>>();

            public VirtualBus()
            {
                pump = new Thread(() =>
                {
                    foreach (var item in pending.GetConsumingEnumerable())
                    {
                        lock (Seen) Seen.Add(item.Item2);
                        J1939Stack[] others;
                        // Copies the node list under the lock, so a node added during delivery
                        // does not break the enumeration. A null sender matches no node, so an
                        // injected frame reaches every stack.
                        lock (nodes) others = nodes.Where(n => n != item.Item1).ToArray();
                        foreach (var node in others)
                        {
                            // Each receiving stack is given its own new CANFrame built from the
                            // sent frame rather than the shared instance.
                            node.PostRawMessage(new CANFrame(item.Item2));
                        }
                    }
                }) { IsBackground = true };
                pump.Start();
            }

            public J1939Stack AddNode()
            {
                // Declared before the constructor call so that the send lambdas capture the
                // variable; once it is assigned, every frame this stack sends carries it as
                // sender.
                J1939Stack stack = null;
                stack = new J1939Stack(
                    (cf, bus, loopback) => Put(stack, cf, bus),
                    (cfs, bus) => { foreach (var cf in cfs) Put(stack, cf.Item1, bus); },
                    (msg, attr) => { lock (Reposts) Reposts.Add(Tuple.Create(msg, attr)); },
                    () => 0);
                lock (nodes) nodes.Add(stack);
                return stack;
            }

            /// <summary>
            /// Puts a frame on the bus as sent by sender (null for the test itself).
            /// </summary>
            public void Put(object sender, CANFrame cf, TargetCANBus bus)
            {
                // Stamps the bus onto the frame itself before queuing it, so the frame in Seen
                // also carries the bus.
                cf.BusId = bus;
                pending.Add(Tuple.Create(sender, cf));
            }

            public List<J1939Message> Messages(Func<J1939Message, bool> where)
            {
                // Re-parses the whole transcript on every call, so a polling predicate always sees
                // every frame taken so far, in bus order.
                lock (Seen) return Seen.Select(f => new J1939Message(f)).Where(where).ToList();
            }

            public void Dispose()
            {
                // Stacks are shut down before the queue closes; the pump then drains what is left
                // and the join gives up after WaitMs.
                foreach (var node in nodes) node.Shutdown();
                pending.CompleteAdding();
                pump.Join(WaitMs);
            }
        }

        private readonly VirtualBus bus = new VirtualBus();

        public void Dispose()
        {
            bus.Dispose();
        }

        private static J1939Name Name(uint identity)
        {
            // Only the identity number differs between these NAMEs, so a smaller identity gives a
            // lower NAME, and under J1939 arbitration the lower NAME wins: Name(100) beats
            // Name(500).
            return new J1939Name { ArbAddressCapable = 1, IndustryGroup = 0, Function = 0x81, ManufacturerCode = 0x123, IdentityNumber = identity };
        }

        private static J1939Message Message(uint pgn, byte sa, byte da, int length)
        {
            var msg = new J1939Message { Priority = 6, SourceAddress = sa, DestinationAddress = da, PGN = pgn };
            // Payload bytes follow i*3+1, so length 3 gives 1, 4, 7. The byte cast wraps from i =
            // 85 on (85*3+1 = 256 becomes 0), which keeps long payloads distinct from plain
            // counters.
            msg.Data = Enumerable.Range(0, length).Select(i => (byte)(i * 3 + 1)).ToList();
            return msg;
        }

        /// <summary>
        /// Collects what a stack reports as received, and signals when one matches.
        /// </summary>
        private static Func<Func<J1939Message, bool>, J1939Message> Receiver(J1939Stack stack)
        {
            var received = new BlockingCollection<J1939Message>();
            // Subscribes before the test sends anything, so no delivery is missed. Reposts are
            // queued like any other message.
            stack.MessageReceived += (msg, b, client, isRepost) => received.Add(msg);
            return match =>
            {
                J1939Message m;
                var until = DateTime.UtcNow.AddMilliseconds(WaitMs);
                // The timeout is the time left until the shared deadline, clamped at zero so that
                // it never goes negative. Messages that fail the predicate are consumed and
                // dropped; the function returns null once the deadline passes.
                while (received.TryTake(out m, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
                {
                    if (match(m)) return m;
                }
                return null;
            };
        }

        /// <summary>
        /// Polls every 10 ms and returns false once the deadline has passed while the condition is
        /// still false.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int ms = WaitMs)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition())
            {
                if (DateTime.UtcNow > until) return false;
                Thread.Sleep(10);
            }
            return true;
        }

        [Fact]
        public void AddressClaimIsSentAndLostToALowerName()
        {
            var a = bus.AddNode();
            var b = bus.AddNode();

            int caA = a.AddControllerApplication(0x80, Name(500), TargetCANBus.BusA);
            // 0xEE00 is the address-claim PGN; exactly one claim from 0x80 must appear before the
            // stack reports the address as claimed.
            Assert.True(WaitFor(() => bus.Messages(m => m.PGN == 0xEE00 && m.SourceAddress == 0x80).Count == 1));
            var claim = bus.Messages(m => m.PGN == 0xEE00).Single();
            Assert.Equal(0xFF, claim.DestinationAddress);
            Assert.Equal(6, claim.Priority);
            // The claim carries the serialised NAME as its payload.
            Assert.Equal(Name(500).Serialise(), claim.Data);
            Assert.True(a.IsAddressClaimed(caA));

            // A claim for the same address with a lower (winning) name takes it away.
            b.AddControllerApplication(0x80, Name(100), TargetCANBus.BusA);
            // b's claim reaches a on the bus, and a gives up 0x80 because its NAME is higher.
            Assert.True(WaitFor(() => !a.IsAddressClaimed(caA)));
        }

        [Fact]
        public void ShortMessageReachesTheOtherStack()
        {
            var a = bus.AddNode();
            var b = bus.AddNode();
            var receivedByB = Receiver(b);
            int caA = a.AddControllerApplication(0x80, Name(500), TargetCANBus.BusA);

            // Eight bytes fit in one CAN frame, so no transport protocol is involved.
            a.SendMessage(caA, Message(0xFEF1, 0x80, 0xFF, 8), new J1939MessageAttributes());

            var got = receivedByB(m => m.PGN == 0xFEF1);
            Assert.NotNull(got);
            Assert.Equal(0x80, got.SourceAddress);
            Assert.Equal(Message(0xFEF1, 0x80, 0xFF, 8).Data, got.Data);
        }

        [Fact]
        public void LongBroadcastIsReassembledByTheDummyReceiveCA()
        {
            var a = bus.AddNode();
            var b = bus.AddNode();
            var receivedByB = Receiver(b);
            // The dummy CA lets b reassemble a broadcast without claiming an address of its own.
            b.CreateDummyReceiveCA(TargetCANBus.BusA);
            int caA = a.AddControllerApplication(0x80, Name(500), TargetCANBus.BusA);
            var sent = Message(0xFEEC, 0x80, 0xFF, 20);
            sent.LongMessageSendMode = J1939Message.HowToSend.BAM;

            a.SendMessage(caA, sent, new J1939MessageAttributes { ClientLink = "client" });

            var got = receivedByB(m => m.PGN == 0xFEEC && m.DataLength == 20);
            Assert.NotNull(got);
            Assert.Equal(sent.Data, got.Data);
            Assert.Equal(0x80, got.SourceAddress);
            // BAM then 3 data packets, and the sender is told it went, with its attributes.
            Assert.Equal(new byte[] { 0x20, 20, 0, 3, 0xFF, 0xEC, 0xFE, 0 }, bus.Messages(m => m.PGN == 0xEC00).Single().Data);
            Assert.True(WaitFor(() => bus.Reposts.Count == 1));
            Assert.Equal("client", bus.Reposts[0].Item2.ClientLink);
        }

        [Fact]
        public void LongMessageToADestinationGoesThroughRtsCts()
        {
            var a = bus.AddNode();
            var b = bus.AddNode();
            var receivedByB = Receiver(b);
            int caA = a.AddControllerApplication(0x80, Name(500), TargetCANBus.BusA);
            b.AddControllerApplication(0x21, Name(600), TargetCANBus.BusA);
            // 120 bytes: 18 packets, more than one CTS segment of 16.
            var sent = Message(0xEF00, 0x80, 0x21, 120);

            a.SendMessage(caA, sent, new J1939MessageAttributes { ClientLink = "client" });

            var got = receivedByB(m => m.PGN == 0xEF00 && m.DataLength == 120);
            Assert.NotNull(got);
            Assert.Equal(sent.Data, got.Data);
            Assert.Equal(0x21, got.DestinationAddress);
            Assert.True(WaitFor(() => bus.Reposts.Count == 1));
            var cm = bus.Messages(m => m.PGN == 0xEC00).Select(m => m.Data[0]).ToList();
            Assert.Equal(new byte[] { 16, 17, 17, 19 }, cm);  // RTS, CTS, CTS, EOMA
            // Each CTS asks only for the packets that remain.
            var cts = bus.Messages(m => m.PGN == 0xEC00 && m.Data[0] == 17);
            Assert.Equal(new[] { 16, 2 }, cts.Select(m => (int)m.Data[1]));
            Assert.Equal(new[] { 1, 17 }, cts.Select(m => (int)m.Data[2]));
            // 0xEB00 is TP.DT, one frame per packet, with no packet sent twice.
            Assert.Equal(18, bus.Messages(m => m.PGN == 0xEB00).Count);
        }

        [Fact]
        public void DummyReceiveCAFollowsATransferWithoutAnswering()
        {
            var a = bus.AddNode();
            var b = bus.AddNode();
            var c = bus.AddNode();
            var receivedByB = Receiver(b);
            b.CreateDummyReceiveCA(TargetCANBus.BusA);
            int caA = a.AddControllerApplication(0x80, Name(500), TargetCANBus.BusA);
            c.AddControllerApplication(0x30, Name(600), TargetCANBus.BusA);
            var sent = Message(0xEF00, 0x80, 0x30, 40);

            a.SendMessage(caA, sent, new J1939MessageAttributes());

            var got = receivedByB(m => m.PGN == 0xEF00 && m.DataLength == 40);
            Assert.NotNull(got);
            Assert.Equal(sent.Data, got.Data);
            // Waits for the EOMA (control byte 19) so that the transcript is complete before the
            // speakers are checked.
            Assert.True(WaitFor(() => bus.Messages(m => m.PGN == 0xEC00 && m.Data[0] == 19).Count == 1));
            // Only the sender (0x80) and the real receiver (0x30) speak: RTS, CTS, EOMA.
            Assert.Equal(new byte[] { 0x80, 0x30, 0x30 }, bus.Messages(m => m.PGN == 0xEC00).Select(m => m.SourceAddress));
        }

        [Fact]
        public void CtsForZeroPacketsHoldsTheTransferOpen()
        {
            var a = bus.AddNode();
            int caA = a.AddControllerApplication(0x80, Name(500), TargetCANBus.BusA);
            // No node holds 0x21, so the RTS goes unanswered until the test replies by hand.
            a.SendMessage(caA, Message(0xEF00, 0x80, 0x21, 20), new J1939MessageAttributes());
            Assert.True(WaitFor(() => bus.Messages(m => m.PGN == 0xEC00 && m.Data[0] == 16).Count == 1));

            // The test answers as node 0x21: hold, then ask for 2 packets from packet 1.
            Func<byte, byte, J1939Message> cts = (count, next) => new J1939Message
            {
                Priority = 7, SourceAddress = 0x21, DestinationAddress = 0x80, PGN = 0xEC00,
                Data = new List<byte> { 17, count, next, 0xFF, 0xFF, 0x00, 0xEF, 0x00 }
            };
            // A null sender means the pump delivers this CTS to a, the only stack on the bus.
            bus.Put(null, cts(0, 1).ToCANFrame(), TargetCANBus.BusA);
            // Gives a time to react; a count of zero must not release any data packets.
            Thread.Sleep(300);
            Assert.Empty(bus.Messages(m => m.PGN == 0xEB00));

            bus.Put(null, cts(2, 1).ToCANFrame(), TargetCANBus.BusA);
            Assert.True(WaitFor(() => bus.Messages(m => m.PGN == 0xEB00).Count == 2));
            // Lets any extra packets arrive, so the next check proves that only the two granted
            // packets were sent.
            Thread.Sleep(100);
            // The first data byte of each TP.DT frame is its sequence number.
            Assert.Equal(new byte[] { 1, 2 }, bus.Messages(m => m.PGN == 0xEB00).Select(m => m.Data[0]));

            // No CTS follows the segment, so after T3 the session ends and the next message's RTS goes out.
            a.SendMessage(caA, Message(0xEF00, 0x80, 0x22, 20), new J1939MessageAttributes());
            // The second RTS can only go out once a has ended the first session on its own, which
            // must happen within WaitMs.
            Assert.True(WaitFor(() => bus.Messages(m => m.PGN == 0xEC00 && m.Data[0] == 16).Count == 2));
        }
    }
}
