using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.Logging;
using Seldelio.ZENDAVIK.Support.Types;
using Xunit;
using static Seldelio.ZENDAVIK.Logging.LogTypes;

namespace Seldelio.ZENDAVIK.Tests
{
    /// <summary>
    /// The device's logs through the fixture's client, the service and the device stand-in, which
    /// holds the event, fault and CAN log records of its sample settings.
    /// </summary>
    [Collection("Service")]
    public class LogTests
    {
        private const int WAIT_ms = 20000;

        private readonly ServiceFixture fixture;

        public LogTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Sends a request and waits for the log of the given type to reach the client.
        /// </summary>
        private EventLog ReceiveLog(CoreLogType type, System.Action request)
        {
            EventLog log = null;
            var received = new ManualResetEventSlim(false);
            XAPIDelegates.EventLogReceivedDelegate handler = (t, ev) => { if (t == type) { log = ev; received.Set(); } };
            fixture.Client.RegisterInterest(XAPIInterestedIn.Logs);
            fixture.Client.EventLogReceived += handler;
            try
            {
                request();
                Assert.True(received.Wait(WAIT_ms), "no " + type + " log received");
            }
            finally
            {
                fixture.Client.EventLogReceived -= handler;
            }
            return log;
        }

        /// <summary>
        /// Event log (0x01 → 0x02, 0x03) and fault log (0x06 → 0x07, 0x08) come back decoded; the
        /// coded event entry translates to text.
        /// </summary>
        [Fact]
        public void EventAndFaultLogsReachTheInterestedClient()
        {
            EventLog events = ReceiveLog(CoreLogType.System, () => fixture.Client.RequestEventLog(CoreLogType.System));
            Assert.Equal(new[] { 1, 2 }, events.Log.Select(e => e.Uid));
            TranslationUnit.TranslateLog(events, TranslationUnit.Language.English);
            Assert.Equal("System module ENG-APP on CAN 1 was updated successfully.", events.Log[0].Content);
            Assert.Equal("system", events.Log[0].Username);
            Assert.Equal(LogCategory.Programming, events.Log[0].Category);
            Assert.Equal("CAN bus 2 error passive", events.Log[1].Content);
            Assert.Equal(LogSeverity.Critical, events.Log[1].Severity);

            EventLog faults = ReceiveLog(CoreLogType.Fault, () => fixture.Client.RequestEventLogV2(CoreLogType.Fault));
            Event f = Assert.Single(faults.Log);
            Assert.Equal(110u, f.Fault.SPN);
            Assert.Equal("ECT-HIGH", f.Fault.Code);
            Assert.Equal(3, f.Fault.OccurrenceCount);
            Assert.Equal(4600, f.ElapsedTimestamp);
            Assert.Equal(TargetCANBus.BusA, f.Fault.SourceBus);
            Assert.Equal(1234, f.Fault.Metadata.EngineHours);
        }

        /// <summary>
        /// The summary (0x0D → 0x0E, 0x0B → 0x0C, then the file) lists the device's CAN log, and
        /// the log file is written to the path asked for.
        /// </summary>
        [Fact]
        public void CANLogSummaryAndFileArrive()
        {
            string source = Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(LogTests).Assembly.CodeBase).LocalPath), "device", "sample-canlog.log");
            byte[] summary = fixture.Client.RequestCANLogSummary();
            Assert.NotNull(summary);
            Assert.Contains("<Log name=\"canlog_0001.log\" size=\"" + new FileInfo(source).Length + "\" />", Encoding.UTF8.GetString(summary));

            string toPath = Path.Combine(Path.GetTempPath(), "zdk-canlog-" + System.Guid.NewGuid().ToString("N"), "canlog.log");
            try
            {
                ReceiveLog(CoreLogType.CANByRealTime, () => fixture.Client.RequestCANLogFile("canlog_0001.log", toPath));
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(toPath));
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(toPath), true);
            }
        }

        /// <summary>
        /// Flash health (0x13 → 0x14) returns the device's value.
        /// </summary>
        [Fact]
        public void CANLogFlashHealthIsReturned()
        {
            Assert.Equal(97, fixture.Client.RequestCanLogFlashHealth());
        }

        /// <summary>
        /// Log info (0x09 → 0x0A) reaches LogInfoReceived with the count and first record number.
        /// </summary>
        [Fact]
        public void LogInfoReachesTheClient()
        {
            LogInfoData data = null;
            var received = new ManualResetEventSlim(false);
            XAPIDelegates.LogInfoReceivedDelegate handler = (t, i, d) => { if (t == CoreLogType.System && i == LogInfoType.LogCount) { data = d; received.Set(); } };
            fixture.Client.LogInfoReceived += handler;
            try
            {
                fixture.Client.RequestLogInfo(CoreLogType.System, LogInfoType.LogCount);
                Assert.True(received.Wait(WAIT_ms), "no log info received");
            }
            finally
            {
                fixture.Client.LogInfoReceived -= handler;
            }
            Assert.Equal(2u, data.LogCount);
            Assert.Equal(1u, data.FirstLogNumber);
        }

        /// <summary>
        /// Erasing goes only over the secure session: with none established, neither erase reaches
        /// the device (which reports any erase it gets in the clear).
        /// </summary>
        [Fact]
        public void EraseIsNotSentWithoutSecureSession()
        {
            Assert.False(fixture.Client.IsSecureSessionEstablished());
            fixture.Client.EraseFaultLog();
            fixture.Client.EraseCANLog();
            // A later request answered on the same link shows the device has read past the erases.
            Assert.Equal(97, fixture.Client.RequestCanLogFlashHealth());
            Assert.False(ServiceFixture.WaitFor(() =>
            {
                lock (fixture.DeviceOutput)
                {
                    return fixture.DeviceOutput.Any(l => l.Contains("log erase"));
                }
            }, 1000), "an erase reached the device");
        }
    }
}
