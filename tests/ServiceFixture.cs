using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.UGAS;
using Seldelio.ZENDAVIK.Support.Types;
using Xunit;

namespace Seldelio.ZENDAVIK.Tests
{
    /// <summary>
    /// Tests that need the driver service or host an XAPI pipe share this collection, so they
    /// never run in parallel (one pipe host per process).
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// One device stand-in process (stubs/Device, sample settings, a free loopback port, a temp
    /// store), one in-process CentralDataService started as Program.cs starts it, reaching the
    /// device over the USB bridge (stubs/libucc), and one connected XAPIClient.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        private const int WAIT_ms = 30000;
        private const int PIPE_WAIT_ms = 300000;

        private readonly string tempDir;
        private readonly string outDir;
        private Process device;

        public int DevicePort { get; private set; }
        public CentralDataService Service { get; private set; }
        public XAPIClient Client { get; private set; }

        /// <summary>
        /// The lines the device stand-in has printed (lock it to read).
        /// </summary>
        public readonly List<string> DeviceOutput = new List<string>();

        public ServiceFixture()
        {
            outDir = Path.GetDirectoryName(new Uri(typeof(ServiceFixture).Assembly.CodeBase).LocalPath);
            tempDir = Path.Combine(Path.GetTempPath(), "zdk-service-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            DevicePort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            try
            {
                StartDevice();
                Environment.SetEnvironmentVariable("LIBUCC_DEVICE", "127.0.0.1:" + DevicePort);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(tempDir, "registry"));
                // The service's settings key, which its installer creates.
                Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Seldelio\CALROLIN\BRIROTIX").Dispose();
                StartService();
            }
            catch
            {
                KillDevice();
                throw;
            }
        }

        /// <summary>
        /// Starts the device stand-in on DevicePort with the fixture's store.
        /// </summary>
        public void StartDevice()
        {
            var started = new ManualResetEventSlim(false);
            device = new Process
            {
                StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(outDir, "ZendavikDeviceStandIn.exe") + "\" --settings \""
                    + Path.Combine(outDir, "device", "sample-settings.xml") + "\" --port " + DevicePort + " --store \"" + Path.Combine(tempDir, "store") + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };
            device.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null)
                {
                    lock (DeviceOutput)
                    {
                        DeviceOutput.Add(e.Data);
                    }
                    if (e.Data.Contains("listening")) started.Set();
                }
            };
            var errors = new System.Text.StringBuilder();
            device.ErrorDataReceived += (s, e) => errors.AppendLine(e.Data);
            device.Start();
            device.BeginOutputReadLine();
            device.BeginErrorReadLine();
            Assert.True(started.Wait(WAIT_ms), "device stand-in did not start: " + errors);
        }

        /// <summary>
        /// Ends the device stand-in process (the device goes away).
        /// </summary>
        public void KillDevice()
        {
            try
            {
                device.Kill();
                device.WaitForExit(WAIT_ms);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Sends a line to the device stand-in's standard input ("errors", "dla on", ...).
        /// </summary>
        public void DeviceCommand(string line)
        {
            device.StandardInput.WriteLine(line);
            device.StandardInput.Flush();
        }

        /// <summary>
        /// Waits (bounded) until the condition holds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = WAIT_ms)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Stops the service and starts a new one, as a restart of the service exe would.
        /// </summary>
        public void Restart()
        {
            StopService();
            StartService();
        }

        private void StartService()
        {
            // The pipes are the machine's: while another process hosts them, wait (bounded).
            var sw = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    Service = new CentralDataService();
                    Service.Init();
                    break;
                }
                catch (System.ServiceModel.AddressAlreadyInUseException)
                {
                    Service = null;
                    if (sw.ElapsedMilliseconds > PIPE_WAIT_ms)
                    {
                        throw;
                    }
                    Thread.Sleep(1000);
                }
            }
            Assert.True(WaitFor(() =>
            {
                TargetInfo info = Service.GetConnectedTargetInfo();
                return info != null && !string.IsNullOrEmpty(info.SerialNumber) && !string.IsNullOrEmpty(info.SystemVersion);
            }), "the service did not find the device");
            Client = new XAPIClient();
            Assert.Equal(0, Client.Connect());
        }

        private void StopService()
        {
            Client?.Disconnect();
            Service?.Shutdown();
        }

        public void Dispose()
        {
            try
            {
                StopService();
            }
            finally
            {
                KillDevice();
                try
                {
                    Directory.Delete(tempDir, true);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
