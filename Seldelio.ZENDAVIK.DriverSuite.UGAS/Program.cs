using System;
using System.Threading;
using System.Windows.Forms;
using Seldelio.ZENDAVIK.Common.Usb;

namespace Seldelio.ZENDAVIK.DriverSuite.UGAS
{
    /// <summary>
    /// The driver service's start: creates the central data service, subscribes it to USB
    /// hot-plug of the adapter, and runs until Ctrl+C or the end of standard input.
    /// </summary>
    public static class Program
    {
        private const uint ADAPTER_VENDOR_ID = 0x14EC;
        private const uint ADAPTER_PRODUCT_ID = 0x0656;
        private const uint DRIVER_INSTALL_WAIT_ms = 20000;

        public static void Main(string[] args)
        {
            CentralDataService service = new CentralDataService();
            service.Init();

            // The device manager's notification window receives WM_DEVICECHANGE on the thread that
            // created it, so it is built on a thread that runs a message loop.
            UsbDeviceManager usbDeviceManager = null;
            Thread usbThread = new Thread(() =>
            {
                usbDeviceManager = new UsbDeviceManager();
                usbDeviceManager.AddNotificationSubscription(ADAPTER_VENDOR_ID, ADAPTER_PRODUCT_ID,
                    (state, vid, pid) => service.PushUsbNotification(vid, pid, state == UsbDeviceManager.UsbDeviceState.Connected),
                    true, DRIVER_INSTALL_WAIT_ms);
                Application.Run();
            });
            usbThread.IsBackground = true;
            usbThread.SetApartmentState(ApartmentState.STA);
            usbThread.Start();

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            Thread inputThread = new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }
                stop.Set();
            });
            inputThread.IsBackground = true;
            inputThread.Start();

            stop.WaitOne();

            usbDeviceManager?.Shutdown();
            service.Shutdown();
        }
    }
}
