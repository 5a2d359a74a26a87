using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Seldelio.ZENDAVIK.GUS.Backend
{
    /// <summary>
    /// Owns the native USB session handle; a zero handle means not open, and reads and writes then
    /// fail.
    /// </summary>
    internal class TargetBootstrapper
    {
        const int MAX_USB_CONN_RETRY = 3;
        const int USB_CONN_RETRY_INTERVAL_ms = 5000;
        private IntPtr bootstrapperHandle = IntPtr.Zero;

        /// <summary>
        /// Internal interface used to convert into the unmanaged USB calls.
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// Open the USB connecting based on the Vendor and Product ID.
            /// </summary>
            /// <param name="vendorId">USB Device Vendor ID.</param>
            /// <param name="productId">USB Device Product ID.</param>
            /// <param name="ioTimeoutMs">The read/write timeout.</param>
            /// <param name="handle">USB connection handle.</param>
            /// <returns>0 on success or 1 on failure.</returns>
            [DllImport("libtargetbootstrap.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int InitialiseTarget(uint vendorId, uint productId, ref IntPtr handle, int ioTimeoutMs);

            /// <summary>
            /// Write a report to the USB connection.
            /// </summary>
            /// <param name="handle">USB connection handle.</param>
            /// <param name="reportId">HID Report ID type.</param>
            /// <param name="reportData">Data to write.</param>
            /// <param name="reportDataLen">Length of the data.</param>
            /// <returns>0 on success or 1 on failure.</returns>
            [DllImport("libtargetbootstrap.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int WriteReport(IntPtr handle, byte reportId, byte[] reportData, int reportDataLen);

            /// <summary>
            /// Read a report from the USB connection.
            /// </summary>
            /// <param name="handle">USB connection handle.</param>
            /// <param name="reportId">HID Report ID type.</param>
            /// <param name="reportData">Storage for the data .</param>
            /// <param name="reportDataMaxLen">The maximum characters to read.</param>
            /// <param name="reportDataSize">The total number of bytes read.</param>
            /// <returns></returns>
            [DllImport("libtargetbootstrap.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int ReadReport(IntPtr handle, ref byte reportId, byte[] reportData, int reportDataMaxLen, ref int reportDataSize);

            /// <summary>
            /// Close the session handle.
            /// </summary>
            /// <param name="handle">USB connection handle.</param>
            [DllImport("libtargetbootstrap.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern void CloseUnmanagedHandle(IntPtr handle);

            /// <summary>
            /// Check whether the USB device.
            /// </summary>
            /// <param name="handle">USB connection handle.</param>
            /// <returns></returns>
            [DllImport("libtargetbootstrap.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern bool IsDeviceConnected(IntPtr handle);
        }

        /// <summary>
        /// Initialise the session between the device and the host.
        /// </summary>
        /// <param name="vendorId">USB Device Vendor ID.</param>
        /// <param name="productId">USB Device Product ID.</param>
        /// <returns>0 on success or &lt;0 on failure.</returns>
        public int InitialiseBootstrapper(UInt32 vendorId, UInt32 productId)
        {
            int retVal = -1;
            int retryCount = 0;
            // Up to three attempts with a 5 second pause after each failure, including the last,
            // so a total failure takes about 15 seconds plus the open timeouts.
            do
            {
                // Each attempt uses a 1000 ms I/O timeout.
                retVal = NativeMethods.InitialiseTarget(vendorId, productId, ref bootstrapperHandle, 1000 /*ms*/);

                if (retVal == 0)
                {
                    break;
                }

                retryCount++;
                Thread.Sleep(USB_CONN_RETRY_INTERVAL_ms);
            } while (retVal != 0 && retryCount < MAX_USB_CONN_RETRY);

            return retVal;
        }

        /// <summary>
        /// Write a report to the USB connection.
        /// </summary>
        /// <param name="report">The report containing the data to write.</param>
        /// <returns>0 on success or &lt;0 on failure.</returns>
        public int WriteReport(HidReport report)
        {
            int err = -1;
            if (this.bootstrapperHandle != IntPtr.Zero)
            {
                // Forwards the native result unchanged, so a failure may return a value other than
                // -1.
                err = NativeMethods.WriteReport(this.bootstrapperHandle, report.ReportId, report.Data, report.Data.Length);
            }

            return err;
        }

        /// <summary>
        /// Read a report from the USB connection.
        /// </summary>
        /// <param name="maxDataSize"></param>
        /// <returns>A <see cref="HidReport"/> object, or null.</returns>
        public HidReport ReadReport(int maxDataSize)
        {
            HidReport report = null;
            if (this.bootstrapperHandle != IntPtr.Zero)
            {
                byte reportId = 0;
                // The buffer is sized to the caller's limit, and only the reportDataSize bytes
                // filled by the native read are kept.
                byte[] reportData = new byte[maxDataSize];
                int reportDataSize = 0;
                int err = NativeMethods.ReadReport(this.bootstrapperHandle, ref reportId, reportData, maxDataSize, ref reportDataSize);

                if (err == 0)
                {
                    // Any nonzero native result gives null, so callers must check for null before
                    // using Data.
                    report = new HidReport(reportDataSize);
                    report.ReportId = reportId;
                    Buffer.BlockCopy(reportData, 0, report.Data, 0, reportDataSize);
                }
            }

            return report;
        }

        /// <summary>
        /// Close the USB connection.
        /// </summary>
        public void Close()
        {
            if (this.bootstrapperHandle != IntPtr.Zero)
            {
                NativeMethods.CloseUnmanagedHandle(this.bootstrapperHandle);
                // Cleared so a repeated Close does not free the handle twice.
                this.bootstrapperHandle = IntPtr.Zero;
            }
        }
    }
}
