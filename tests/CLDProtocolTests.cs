/*
 * Builds a CLD message with two children, serialises it, and checks that CLDProcessor splits a
 * stream of two copies into two top-level messages whose data splits again into the original
 * children.
 */
using System.Collections.Generic;
using System.Linq;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using Xunit;

namespace Seldelio.ZENDAVIK.Tests
{
    public class CLDProtocolTests
    {
        [Fact]
        public void NestedMessageSerialisesAndSplitsBack()
        {
            var root = new CLDMessage { Command = 0x0000 };
            root.AddChild(new CLDMessage { Command = 0x33, Data = new List<byte> { 1, 2, 3 } });
            root.AddChild(new CLDMessage { Command = 0x38 });

            List<byte> frame = root.Serialise(true);
            // Two frames back to back check that the processor finds where one frame ends inside a
            // longer stream.
            List<byte> stream = frame.Concat(frame).ToList();

            var processor = new CLDProcessor();
            List<CLDMessage> top = processor.CLDGetComponents(stream, true, false, true);
            Assert.Equal(2, top.Count);
            Assert.Equal(11, top[0].Length);

            // A new processor splits the root's data into its children, in the order they were
            // added.
            List<CLDMessage> children = new CLDProcessor().CLDGetComponents(top[0].Data, false, false, true);
            Assert.Equal(new ushort[] { 0x33, 0x38 }, children.Select(c => c.Command));
            Assert.Equal(new byte[] { 1, 2, 3 }, children[0].Data);
        }
    }
}
