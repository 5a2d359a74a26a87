using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Seldelio.ZENDAVIK.Config;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Xunit;
using ConfigurationTransferState = Seldelio.ZENDAVIK.DriverSuite.XAPI.Common.XAPICommon.ConfigurationTransferState;

namespace Seldelio.ZENDAVIK.Tests
{
    /// <summary>
    /// Files and the target configuration between the fixture's client, the service and the device
    /// stand-in, which keeps what is written to it.
    /// </summary>
    [Collection("Service")]
    public class FileAndConfigurationTests
    {
        private const int WAIT_ms = 20000;

        private readonly ServiceFixture fixture;

        public FileAndConfigurationTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Sends bytes to a path on the target; returns the transfer id and whether the completion
        /// callback reported success for it.
        /// </summary>
        private static bool SendFile(XAPIClient client, string path, byte[] bytes, out Guid id)
        {
            bool? result = null;
            Guid completedId = Guid.Empty;
            var completed = new ManualResetEventSlim(false);
            XAPIDelegates.FileTransferCompleteDelegate handler = (transferId, success) => { completedId = transferId; result = success; completed.Set(); };
            client.FileTransferComplete += handler;
            try
            {
                id = client.TransferRemoteFile(new FileTransferData { Path = path, Data = new MemoryStream(bytes) });
                Assert.NotEqual(Guid.Empty, id);
                Assert.True(completed.Wait(WAIT_ms), "no completion callback");
            }
            finally
            {
                client.FileTransferComplete -= handler;
            }
            Assert.Equal(id, completedId);
            return result == true;
        }

        /// <summary>
        /// Asks for the target configuration and waits for the service to hand it on.
        /// </summary>
        private static TargetConfiguration ReadConfiguration(XAPIClient client)
        {
            TargetConfiguration config = null;
            var received = new ManualResetEventSlim(false);
            XAPIDelegates.TargetConfigurationReceivedDelegate handler = c => { config = c; received.Set(); };
            client.TargetConfigurationReceived += handler;
            try
            {
                Assert.Equal(0, client.RequestTargetConfig());
                Assert.True(received.Wait(WAIT_ms), "no configuration received");
            }
            finally
            {
                client.TargetConfigurationReceived -= handler;
            }
            Assert.NotNull(config);
            return config;
        }

        /// <summary>
        /// Writes a configuration and returns the states the client saw once all the expected ones
        /// have come (each notification travels on its own task, so their order is not fixed).
        /// </summary>
        private static List<ConfigurationTransferState> WriteConfiguration(XAPIClient client, TargetConfiguration config, params ConfigurationTransferState[] expected)
        {
            var states = new List<ConfigurationTransferState>();
            XAPIDelegates.NotifyConfigTransferStateDelegate handler = (state, description, percentage) =>
            {
                lock (states)
                {
                    states.Add(state);
                }
            };
            client.ConfigTransferStateChanged += handler;
            try
            {
                Assert.Equal(0, client.UpdateTargetConfig(config, "technician"));
                ServiceFixture.WaitFor(() =>
                {
                    lock (states)
                    {
                        return expected.All(states.Contains);
                    }
                }, WAIT_ms);
            }
            finally
            {
                client.ConfigTransferStateChanged -= handler;
            }
            lock (states)
            {
                return states.ToList();
            }
        }

        /// <summary>
        /// TransferRemoteFileBegin/Chunk/Complete reach the target through FileTransfer and the
        /// completion callback comes back under the returned id.
        /// </summary>
        [Fact]
        public void FileSentToTargetReportsCompletion()
        {
            var bytes = new byte[40000];
            new Random(1).NextBytes(bytes);
            Guid id;
            Assert.True(SendFile(fixture.Client, "/data/files/sent.bin", bytes, out id));
        }

        /// <summary>
        /// A file fetched from the target (three 50 000-byte-or-less chunks to the client) arrives
        /// whole at the asking client only.
        /// </summary>
        [Fact]
        public void FileFetchedFromTargetReachesAskingClientOnly()
        {
            var bytes = new byte[120000];
            new Random(2).NextBytes(bytes);
            Guid id;
            Assert.True(SendFile(fixture.Client, "/data/files/fetched.bin", bytes, out id));

            var other = new XAPIClient();
            Assert.Equal(0, other.Connect());
            bool otherReceived = false;
            other.IncomingFileReceived += (uid, data) => otherReceived = true;
            FileTransferData file = null;
            var received = new ManualResetEventSlim(false);
            XAPIDelegates.IncomingFileReceivedDelegate handler = (uid, data) => { file = data; received.Set(); };
            fixture.Client.IncomingFileReceived += handler;
            try
            {
                fixture.Client.RequestRemoteFile("/data/files/fetched.bin");
                Assert.True(received.Wait(WAIT_ms), "the file did not arrive");
                Thread.Sleep(500);
            }
            finally
            {
                fixture.Client.IncomingFileReceived -= handler;
                other.Disconnect();
            }

            Assert.Equal("/data/files/fetched.bin", file.Path);
            Assert.Equal(bytes, file.Data.ToArray());
            Assert.False(otherReceived);
        }

        /// <summary>
        /// The configuration path (ActiveConfigurationFilePath), then the file, parsed into a
        /// TargetConfiguration; the format number (ConfigFormatNumber).
        /// </summary>
        [Fact]
        public void TargetConfigurationAndFormatAreRead()
        {
            TargetConfiguration config = ReadConfiguration(fixture.Client);
            Assert.Equal("24", config.targetConfig.configSourceTemplateVersionMax);
            Assert.Equal(3, config.targetConfig.numCANBuses);
            Assert.Equal("/opt/zendavik/config", config.remoteConfigurationPathRoot);
            Assert.Equal("3", fixture.Client.GetTargetConfigFormat());
        }

        /// <summary>
        /// A configuration written through the staging transfer reports its progress to the client,
        /// completes, and reads back as written.
        /// </summary>
        [Fact]
        public void ConfigurationWrittenReadsBack()
        {
            TargetConfiguration config = ReadConfiguration(fixture.Client);
            uint timeout = (uint)new Random().Next(1, 100000);
            config.targetConfig.wakeupTimeout = timeout;

            var expected = new[] { ConfigurationTransferState.FlatteningConfiguration, ConfigurationTransferState.ConfigurationPath, ConfigurationTransferState.StartingFileTransfer, ConfigurationTransferState.FileTransferred, ConfigurationTransferState.ProcessingOnTarget, ConfigurationTransferState.Complete };
            List<ConfigurationTransferState> states = WriteConfiguration(fixture.Client, config, expected);
            Assert.Equal(expected.OrderBy(x => x).ToArray(), states.OrderBy(x => x).ToArray());

            Assert.Equal(timeout, ReadConfiguration(fixture.Client).targetConfig.wakeupTimeout);
        }

        /// <summary>
        /// A configuration made for another template is refused before the target is asked, and
        /// does not hold up the next update.
        /// </summary>
        [Fact]
        public void WrongTemplateIsRefusedAndDoesNotBlockNextUpdate()
        {
            TargetConfiguration config = ReadConfiguration(fixture.Client);
            config.targetConfig.configSourceTemplateVersionMax = "23";
            List<ConfigurationTransferState> states = WriteConfiguration(fixture.Client, config, ConfigurationTransferState.InvalidTemplateVersion);
            Assert.Equal(new[] { ConfigurationTransferState.FlatteningConfiguration, ConfigurationTransferState.InvalidTemplateVersion }, states.OrderBy(x => x).ToArray());

            config.targetConfig.configSourceTemplateVersionMax = "24";
            states = WriteConfiguration(fixture.Client, config, ConfigurationTransferState.Complete);
            Assert.DoesNotContain(ConfigurationTransferState.UpdateAlreadyInProgress, states);
            Assert.Contains(ConfigurationTransferState.Complete, states);
        }
    }
}
