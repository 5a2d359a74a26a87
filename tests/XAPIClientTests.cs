using System;
using System.Text;
using System.Threading;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Xunit;

namespace Seldelio.ZENDAVIK.Tests
{
    public class XAPIClientTests
    {
        /// <summary>
        /// An incoming file arrives as Begin, data chunks and Complete; the client's sweeper (every
        /// 2 s) must keep a transfer that is still active and hand the whole file to listeners.
        /// </summary>
        [Fact]
        public void IncomingFileChunksSurviveTheSweeperAndAreJoined()
        {
            var client = new XAPIClient();
            var uid = Guid.NewGuid();
            FileTransferData received = null;
            var done = new ManualResetEventSlim(false);
            client.IncomingFileReceived += (id, data) => { if (id == uid) { received = data; done.Set(); } };

            client.IncomingFileReceivedBeginProvider(uid, new FileTransferData.FileTransferAttributes());
            client.IncomingFileReceivedDataChunkProvider(uid, Encoding.ASCII.GetBytes("abc"));
            Thread.Sleep(2500);
            client.IncomingFileReceivedDataChunkProvider(uid, Encoding.ASCII.GetBytes("def"));
            client.IncomingFileReceivedCompleteProvider(uid, new FileTransferData.FileTransferAttributes { Path = "/tmp/f.bin" });

            Assert.True(done.Wait(5000));
            Assert.Equal("/tmp/f.bin", received.Path);
            Assert.Equal("abcdef", Encoding.ASCII.GetString(received.Data.ToArray()));
        }
    }
}
