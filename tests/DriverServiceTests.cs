using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using DriverInterop;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.Support.SystemSecurity;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.TCPIP.Discovery;
using Xunit;
using ConnectionModeChangeResult = Seldelio.ZENDAVIK.DriverSuite.XAPI.Common.XAPICommon.ConnectionModeChangeResult;

namespace Seldelio.ZENDAVIK.Tests
{
    /// <summary>
    /// The driver service's status jobs, run through the service fixture: device stand-in, the
    /// service as Program.cs starts it, and XAPI clients over the named pipes.
    /// </summary>
    [Collection("Service")]
    public class DriverServiceTests
    {
        private readonly ServiceFixture fixture;

        public DriverServiceTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// At start the service finds the device over the USB bridge; a native and a control client
        /// see the hardware connected and the target info the device stand-in was given.
        /// </summary>
        [Fact]
        public void ClientSeesHardwareAndTargetInfoAtStart()
        {
            Assert.True(fixture.Client.IsHardwareConnected());
            TargetInfo info = fixture.Client.GetConnectedTargetInfo();
            Assert.Equal("ZDK-SIM-000123", info.SerialNumber);
            Assert.Equal("ZDK-1000-01", info.SystemPartNumber);
            Assert.Equal("2.4.17", info.SystemVersion);

            var control = new XAPIControlClient();
            Assert.Equal(0, control.Connect());
            Assert.True(control.IsHardwareConnected());
            control.Disconnect();
        }

        private bool InfoComplete()
        {
            TargetInfo info = fixture.Client.GetConnectedTargetInfo();
            return info != null && info.SerialNumber == "ZDK-SIM-000123" && info.SystemVersion == "2.4.17";
        }

        private static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Unplugs the USB device (the USB bridge is pointed at a port nobody listens on and a
        /// client's switch to USB finds nothing), then switches to the device over the network.
        /// </summary>
        private void SwitchToNetworkDevice()
        {
            XAPIClient client = fixture.Client;
            Environment.SetEnvironmentVariable("LIBUCC_DEVICE", "127.0.0.1:" + FreePort());
            Assert.Equal(ConnectionModeChangeResult.Success, client.ChangeConnectionMode(TargetConnectionMode.Usb, null));
            Assert.True(ServiceFixture.WaitFor(() => !client.IsHardwareConnected()));
            var profile = new NetworkClientProfile { TargetIPAddress = IPAddress.Parse("127.0.0.1"), TargetCommsPort = fixture.DevicePort };
            Assert.Equal(ConnectionModeChangeResult.Success, client.ChangeConnectionMode(TargetConnectionMode.Network, profile));
        }

        /// <summary>
        /// Plugs the USB device back in and switches to it.
        /// </summary>
        private void SwitchBackToUsb()
        {
            Environment.SetEnvironmentVariable("LIBUCC_DEVICE", "127.0.0.1:" + fixture.DevicePort);
            Assert.Equal(ConnectionModeChangeResult.Success, fixture.Client.ChangeConnectionMode(TargetConnectionMode.Usb, null));
            Assert.True(ServiceFixture.WaitFor(() => fixture.Client.GetExternalConnectionMode() == TargetConnectionMode.Usb && InfoComplete()));
        }

        /// <summary>
        /// With the USB device gone, a client switches to the network device and back to USB; the
        /// service interrogates the device over each path.
        /// </summary>
        [Fact]
        public void ClientSwitchesToNetworkDeviceAndBackToUsb()
        {
            try
            {
                SwitchToNetworkDevice();
                Assert.True(ServiceFixture.WaitFor(() => fixture.Client.GetExternalConnectionMode() == TargetConnectionMode.Network && InfoComplete()));
            }
            finally
            {
                SwitchBackToUsb();
            }
        }

        /// <summary>
        /// When the device on the network link goes away, the clients are told.
        /// </summary>
        [Fact]
        public void ClientsAreToldWhenTheNetworkDeviceGoesAway()
        {
            var targetGone = new ManualResetEventSlim(false);
            HardwareConnectedStateDelegate onTarget = (connected, info) => { if (!connected) targetGone.Set(); };
            try
            {
                SwitchToNetworkDevice();
                Assert.True(ServiceFixture.WaitFor(InfoComplete));
                fixture.Client.TargetConnectionStateChanged += onTarget;
                fixture.KillDevice();
                Assert.True(targetGone.Wait(15000));
            }
            finally
            {
                fixture.Client.TargetConnectionStateChanged -= onTarget;
                fixture.StartDevice();
                SwitchBackToUsb();
            }
        }

        /// <summary>
        /// Status: the operating mode the keep-alive carries, the errors the device pushes, and the
        /// CAN bus metrics of each bus.
        /// </summary>
        [Fact]
        public void ClientReadsOperatingModeErrorsAndCANBusMetrics()
        {
            XAPIClient client = fixture.Client;
            Assert.True(ServiceFixture.WaitFor(() => client.GetTargetOperatingMode() == TargetOperatingMode.Run));
            fixture.DeviceCommand("errors");
            Assert.True(ServiceFixture.WaitFor(() => client.GetActiveTargetErrors().Any(e => e.Specific == 12 && e.Severity == TargetErrorCode.ErrorSeverity.Warning)));
            Assert.Contains(client.GetCANBusMetrics(), m => m.Bus == TargetCANBus.BusB);
        }

        /// <summary>
        /// Product ID data: read, a write refused without the device's secret, a write with it, and
        /// a forced re-read that brings the written value to the client.
        /// </summary>
        [Fact]
        public void ClientWritesProductIdDataWithSecretAndForcesReRead()
        {
            XAPIClient client = fixture.Client;
            Assert.Equal("EXT-1", client.GetProductIdData().ExtendedFieldAreaFormat);
            client.WriteProductIdData(10, "wrong-secret", "EXT-9");
            client.WriteProductIdData(10, "bench-secret", "EXT-2");
            client.ForceProductIdDataRead();
            Assert.True(ServiceFixture.WaitFor(() => client.GetProductIdData().ExtendedFieldAreaFormat == "EXT-2"));
            lock (fixture.DeviceOutput)
            {
                Assert.Contains("device: product data write refused (secret)", fixture.DeviceOutput);
            }
            client.WriteProductIdData(10, "bench-secret", "EXT-1");
            client.ForceProductIdDataRead();
            Assert.True(ServiceFixture.WaitFor(() => client.GetProductIdData().ExtendedFieldAreaFormat == "EXT-1"));
        }

        /// <summary>
        /// A legacy (RP1210) client shows in the XAPI connection list, and a native client
        /// terminates it.
        /// </summary>
        [Fact]
        public unsafe void ClientListsAndTerminatesLegacyClients()
        {
            XAPIClient client = fixture.Client;
            using (var interop = new ManagedDriverInterop())
            {
                fixed (byte* protocol = Encoding.ASCII.GetBytes("CAN\0"))
                {
                    Assert.InRange(interop.RP1210ClientConnect(1, (sbyte*)protocol, 0, 100, 0), (short)0, (short)127);
                }
                var connections = client.GetXAPIConnectionInfo();
                Assert.Equal(XAPIConnectionType.Legacy, Assert.Single(connections).ConnectionType);
                client.TerminateXapiClients(connections);
                Assert.True(ServiceFixture.WaitFor(() => client.GetXAPIConnectionInfo().Count == 0));
            }
        }

        /// <summary>
        /// Boot, run and reboot requests with their magic numbers reach the device, as the
        /// operating mode of its keep-alive shows; a wrong magic number is refused.
        /// </summary>
        [Fact]
        public void BootRunAndRebootRequestsReachTheDevice()
        {
            XAPIClient client = fixture.Client;
            Assert.False(client.EnterBootMode(1));
            Assert.True(client.EnterBootMode(0x0BADBEEF));
            Assert.True(ServiceFixture.WaitFor(() => client.GetTargetOperatingMode() == TargetOperatingMode.Programming));
            Assert.True(client.EnterRunMode(0x0BADBEEF));
            Assert.True(ServiceFixture.WaitFor(() => client.GetTargetOperatingMode() == TargetOperatingMode.Run));
            Assert.True(client.RebootSystem(0x4A652448));
            Assert.True(ServiceFixture.WaitFor(() => client.GetTargetOperatingMode() == TargetOperatingMode.StartingUp));
            Assert.True(ServiceFixture.WaitFor(() => client.GetTargetOperatingMode() == TargetOperatingMode.Run));
        }

        /// <summary>
        /// System settings a client sets are kept across a restart of the service.
        /// </summary>
        [Fact]
        public void SystemSettingsAreKeptAcrossARestart()
        {
            SystemSettings settings = fixture.Client.GetSystemSettings();
            int space = settings.J1939TPBAMInterPacketSpace == 77 ? 78 : 77;
            settings.J1939TPBAMInterPacketSpace = space;
            Assert.True(fixture.Client.SetSystemSettings(settings));
            fixture.Restart();
            Assert.Equal(space, fixture.Client.GetSystemSettings().J1939TPBAMInterPacketSpace);
        }

        /// <summary>
        /// When the device goes away, a connected client is told and the user's permissions are
        /// gone; when it is back, a client's switch to USB finds it again.
        /// </summary>
        [Fact]
        public void ClientsAreToldWhenTheDeviceGoesAway()
        {
            XAPIClient client = fixture.Client;
            var targetGone = new ManualResetEventSlim(false);
            var hardwareGone = new ManualResetEventSlim(false);
            HardwareConnectedStateDelegate onTarget = (connected, info) => { if (!connected) targetGone.Set(); };
            BasicConnectionStateInfoDelegate onHardware = connected => { if (!connected) hardwareGone.Set(); };
            client.TargetConnectionStateChanged += onTarget;
            client.HardwareConnectionStateChanged += onHardware;
            try
            {
                Assert.True(ServiceFixture.WaitFor(() => client.UserQueryPermission(Permission.ReadConfiguration)));
                fixture.KillDevice();
                Assert.True(targetGone.Wait(15000));
                Assert.True(hardwareGone.Wait(15000));
                Assert.False(client.UserQueryPermission(Permission.ReadConfiguration));
            }
            finally
            {
                client.TargetConnectionStateChanged -= onTarget;
                client.HardwareConnectionStateChanged -= onHardware;
                fixture.StartDevice();
                SwitchBackToUsb();
            }
        }
    }
}
