using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Seldelio.ZENDAVIK.DriverClient.Support;
using Seldelio.ZENDAVIK.Support.Ini;

using DateTime = System.DateTime;
using Environment = System.Environment;
using Path = System.IO.Path;

namespace Seldelio.ZENDAVIK.Common.Usb
{
    /// <summary>
    /// USB device manager class.
    /// </summary>
    public class UsbDeviceManager
    {
        #region Declarations

        /// <summary>
        /// Helper class for holding device information.
        /// </summary>
        public class DeviceInfo
        {
            /// <summary>
            /// Is the device currently connected to the system.
            /// </summary>
            public bool IsConnected;

            #region Device properties

            // Device
            public string DeviceID; // Win32_PnPEntity: DeviceID.  Win32_PnPSignedDriver: DeviceID.
            public string Name; // Win32_PnPEntity: Name.  Win32_PnPSignedDriver:  N/A.
            public string PNPDeviceID; // Win32_PnPEntity: PNPDeviceID.  Win32_PnPSignedDriver: DeviceID.
            public string Manufacturer; // Win32_PnPEntity: Manufacturer.  Win32_PnPSignedDriver:  N/A.
            public string Description; // Win32_PnPEntity: Description.  Win32_PnPSignedDriver:  Description.
            public string Caption; // Win32_PnPEntity: Caption.  Win32_PnPSignedDriver:  N/A.

            // Driver
            public string ClassGUID; // Win32_PnPEntity: ClassGUID.  Win32_PnPSignedDriver:  DeviceClass.
            public string DriverVersion; // Win32_PnPEntity: N/A.  Win32_PnPSignedDriver:  DriverVersion.
            public System.DateTime DriverDate; // Win32_PnPEntity: N/A.  Win32_PnPSignedDriver:  DriverDate from DriverVer in INF file.
            public string DriverProvider; // Win32_PnPEntity: N/A.  Win32_PnPSignedDriver:  DriverProviderName.
            public string Location; // Win32_PnPEntity: N/A.  Win32_PnPSignedDriver: Location.
            public string SigningAuthority; // Win32_PnPEntity: N/A.  Win32_PnPSignedDriver:  Signer.
            #endregion

            /// <summary>
            /// Four lines, each ending in a newline. A field that was not found shows as empty.
            /// </summary>
            public string ShortDisplayString
            {
                get
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("Name: " + this.Name);
                    sb.AppendLine("Manufacturer: " + this.Manufacturer);
                    sb.AppendLine("Description: " + this.Description);
                    sb.AppendLine("DeviceID: " + this.DeviceID);
                    return sb.ToString();
                }
            }

            /// <summary>
            /// Class constructor
            /// </summary>
            public DeviceInfo()
            {
                this.IsConnected = false;
                this.DeviceID = string.Empty;
                this.Name = string.Empty;
                this.PNPDeviceID = string.Empty;
                this.Manufacturer = string.Empty;
                this.Description = string.Empty;
                this.Caption = string.Empty;
                this.ClassGUID = string.Empty;
                this.DriverVersion = string.Empty;
                // DriverDate stays at the construction time when no signed-driver entry matches.
                // When an entry matches but its date cannot be read, LookupDeviceInfo uses
                // 1970-01-01.
                this.DriverDate = DateTime.Now;
                this.DriverProvider = string.Empty;
                this.Location = string.Empty;
                this.SigningAuthority = string.Empty;
            }
        }

        /// <summary>
        /// Device manager states
        /// </summary>
        public enum UsbDeviceState
        {
            Connected,
            NotConnected,
            DriverInstalling
        }

        /// <summary>
        /// Queued callback function.
        /// </summary>
        private class QueuedCallback
        {
            internal uint Vid;
            internal uint Pid;
            internal UsbDeviceState State;
        }

        /// <summary>
        /// Callback function for device state change.
        /// </summary>
        /// <param name="state">State id.</param>
        /// <param name="vid">Device VID</param>
        /// <param name="pid">Device PID</param>
        public delegate void UsbDeviceStateChanged(UsbDeviceState state, uint vid, uint pid);

        /// <summary>
        /// Helper class for managing subscriptions.
        /// </summary>
        private class DeviceSubscription
        {
            internal uint Vid;
            internal uint Pid;
            internal UsbDeviceStateChanged Callback;
            /// <summary>
            /// CurrentState is the latest known state. NotifiedState is the last one delivered to
            /// Callback.
            /// </summary>
            internal UsbDeviceState CurrentState;
            internal UsbDeviceState NotifiedState;
            internal bool WaitForDriverInstall;
            /// <summary>
            /// Maximum driver-install wait in ms, handed to CMP_WaitNoPendingInstallEvents after a
            /// connect.
            /// </summary>
            internal uint WaitForDriverInstallTime;

            internal DeviceSubscription()
            {
                this.CurrentState = UsbDeviceState.NotConnected;
                this.NotifiedState = UsbDeviceState.NotConnected;
            }

            /// <summary>
            /// Do a callback if required.
            /// </summary>
            internal void DoCallback() 
            {
                // A callback fires only when the state differs from the last one delivered.
                // NotifiedState starts as NotConnected, so a device that is absent at subscribe
                // time produces no initial callback.
                if (this.Callback != null && this.CurrentState != this.NotifiedState) {
                    this.Callback(this.CurrentState, this.Vid, this.Pid);
                    this.NotifiedState = this.CurrentState;
                }
            }
        }

        /// <summary>
        /// Private native methods handler class
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// DLL function to find a device
            /// </summary>
            /// <param name="vid">VID</param>
            /// <param name="pid">PID</param>
            /// <returns>True if device found, otherwise false.</returns>
            [DllImport("libucc.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern bool FindDevice(uint vid, uint pid);
        }
        #endregion

        #region Constants
        /// <summary>
        /// Longest time a queued state change waits before the worker drains the queue.
        /// </summary>
        private const int QUEUE_CALLBACK_WAIT_CHECK_TIME_ms = 200;
        #endregion

        #region Member Variables
        private DeviceManagerMessageHandler messageHandler;

        private List<DeviceSubscription> subscriptions;
        /// <summary>
        /// Filled from the window thread and drained by the worker task. The list itself is the
        /// lock.
        /// </summary>
        private List<QueuedCallback> queuedCallbacks;

        private CancellationTokenSource cancellationSource;
        private bool shutdown;

        private System.Threading.ManualResetEvent callbackQueued;
        #endregion

        /// <summary>
        /// Class constructor.
        /// </summary>
        public UsbDeviceManager()
        {
            // Create our message handler
            shutdown = false;
            subscriptions = new List<DeviceSubscription>();
            queuedCallbacks = new List<QueuedCallback>();
            cancellationSource = new CancellationTokenSource();
            callbackQueued = new System.Threading.ManualResetEvent(false);
            messageHandler = new DeviceManagerMessageHandler(new DeviceManagerMessageHandler.NotifyDeviceStateChange(HandleMessageCallback));
            // Show raises Load, which registers for device notifications. WM_DEVICECHANGE is
            // dispatched on the thread that created this form, so the manager has to be built on a
            // thread that runs a message loop.
            messageHandler.Show();
            QueuedCallbackHandler();
        }

        /// <summary>
        /// Safely shutdowns the manager up.
        /// </summary>
        public void Shutdown()
        {
            this.shutdown = true;
            // Cancelling the token only stops the task if it has not started yet. The running loop
            // ends through the shutdown flag.
            this.cancellationSource.Cancel();
        }

        /// <summary>
        /// Device state change message handler.
        /// </summary>
        /// <param name="vid">VID</param>
        /// <param name="pid">PID</param>
        /// <param name="state">State</param>
        private void HandleMessageCallback(uint vid, uint pid, UsbDeviceState state)
        {

            lock (this.queuedCallbacks)
            {
                this.queuedCallbacks.Add(new QueuedCallback { Vid = vid, Pid = pid, State = state });
            }
        }

        /// <summary>
        /// Device state change callback handler.
        /// </summary>
        private void QueuedCallbackHandler()
        {
            Task.Factory.StartNew(() =>
            {
                while (!this.shutdown)
                {
                    // The timeout bounds how long a queued change waits before it is drained. The
                    // shutdown flag is also only checked here, so stopping can take up to 200 ms
                    // plus the current drain.
                    this.callbackQueued.WaitOne(QUEUE_CALLBACK_WAIT_CHECK_TIME_ms);
                    // The queue lock is held only while the pending entries are taken, so
                    // HandleMessageCallback on the window thread is not blocked by the drain.
                    List<QueuedCallback> pending;
                    lock (this.queuedCallbacks)
                    {
                        pending = new List<QueuedCallback>(this.queuedCallbacks);
                        this.queuedCallbacks.Clear();
                    }
                    // Entries are taken oldest first, so arrivals and removals reach subscribers
                    // in the order Windows reported them.
                    foreach (QueuedCallback callback in pending)
                    {
                        // The subscription list is copied under its lock and notified outside it.
                        List<DeviceSubscription> current;
                        lock (this.subscriptions)
                        {
                            current = new List<DeviceSubscription>(this.subscriptions);
                        }
                        foreach (DeviceSubscription s in current)
                        {
                            // Every subscription with a matching VID and PID is called.
                            // Duplicates are possible because adding does not check for an
                            // existing entry.
                            if (s.Vid == callback.Vid && s.Pid == callback.Pid)
                            {
                                // Have a state change  
                                // A USB device adds to the PnP manager device node tree is slow. Although Windows notifies the application 
                                // of driverless USB device connection (e. g. WinUSB device) in less than 1 second, the application for 
                                // the USB device often starts to use the device after the notification. The enumeration or connection 
                                // of USB device also fails.
                                // From the Microsoft site:
                                // https://www.microsoft.com/en-us/download/details.aspx?id=46011
                                // Usage of the CfgMgr32 APIs will guarantee that the USB device is fully enumerated. Getting the 
                                // notification for USB device arrive and starting read-write operation upon it immediately 
                                // does not guarantee that the device is fully enumerated.
                                // 
                                // The application should call the CfgMgr32 wait function "CMP_WaitNoPendingInstallEvents" 
                                // to ensure that the USB device is fully enumerated to the host stack. The device can then be 
                                // opened reliably with the help of device interface GUID notification to start using it for transfers. 
                                if (s.WaitForDriverInstall && callback.State == UsbDeviceState.Connected)
                                {
                                    // Add 5 second delay to allow the device to be available.
                                    System.Threading.Thread.Sleep(5000);
                                    // The result of the wait is not checked. Connected is
                                    // reported after the wait returns, whether the
                                    // installs finished, timed out or the call failed.
                                    this.messageHandler.WaitForPendingDriverInstallations(s.WaitForDriverInstallTime);
                                }
                                s.CurrentState = callback.State;
                                // The subscriber's callback runs on this worker thread. The list
                                // being enumerated is a copy, so a callback may add or remove
                                // subscriptions.
                                s.DoCallback();
                            }
                        }
                    }
                }
            }, cancellationSource.Token);
        }

        /// <summary>
        /// Create a new subscription.
        /// </summary>
        /// <param name="vid">VID</param>
        /// <param name="pid">PID</param>
        /// <param name="callback">Callback handler method.</param>
        /// <param name="waitForDriverInstalls">Wait for drivers to install</param>
        /// <param name="waitForDriverInstallsTime">Maximum time to wait for driver installs in ms</param>
        public void AddNotificationSubscription(uint vid, uint pid, UsbDeviceStateChanged callback, bool waitForDriverInstalls, uint waitForDriverInstallsTime)
        {
            DeviceSubscription s = new DeviceSubscription { Vid = vid, Pid = pid, Callback = callback, WaitForDriverInstall = waitForDriverInstalls, WaitForDriverInstallTime = waitForDriverInstallsTime };
            lock (this.subscriptions)
            {
                this.subscriptions.Add(s);
            }
            // The subscription is listed before the device is probed, so a change the worker
            // handles meanwhile still reaches it. This first callback runs on the caller's thread,
            // and only if the device is present.
            s.CurrentState = (NativeMethods.FindDevice(vid, pid) == true) ? UsbDeviceState.Connected : UsbDeviceState.NotConnected;
            s.DoCallback();
        }

        /// <summary>
        /// Forst a check to see if the identified device is connected.
        /// </summary>
        /// <param name="vid">VID</param>
        /// <param name="pid">PID</param>
        /// <returns>Current connection state.</returns>
        public static UsbDeviceState FindDevice(uint vid, uint pid)
        {
            return (NativeMethods.FindDevice(vid, pid) == true) ? UsbDeviceState.Connected : UsbDeviceState.NotConnected;
        }

        /// <summary>
        /// Remove an existing subscription.
        /// </summary>
        /// <param name="vid">VID</param>
        /// <param name="pid">PID</param>
        public void RemoveNotificationSubscription(uint vid, uint pid)
        {
            lock (this.subscriptions)
            {
                DeviceSubscription sub = null;
                // Only the first matching subscription is removed. A pair added twice needs two
                // calls.
                foreach (DeviceSubscription s in subscriptions)
                {
                    if (s.Vid == vid && s.Pid == pid)
                    {
                        sub = s;
                        break;
                    }
                }
                if (sub != null)
                {
                    this.subscriptions.Remove(sub);
                }
            }
        }

        /// <summary>
        /// Return device info.
        /// </summary>
        /// <param name="vid">VID</param>
        /// <param name="pid">PID</param>
        /// <returns>Device info.  Device may be unavailable if no driver has been previously installed or
        /// the device has not been connected.</returns>
        public static DeviceInfo LookupDeviceInfo(uint vid, uint pid)
        {
            // Matches the hardware ID text with four uppercase hex digits each. For example, vid
            // 0x4D8 and pid 0xAB give "USB\VID_04D8&PID_00AB".
            string filter = string.Format("USB\\VID_{0:X4}&PID_{1:X4}", vid, pid);
            DeviceInfo info = new DeviceInfo();

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");
            foreach (ManagementObject queryObj in searcher.Get())
            {
                // Convert.ToString turns a null property into an empty string, so devices without
                // a PNPDeviceID are skipped. Only the first match is used.
                if (Convert.ToString(queryObj["PNPDeviceID"]).Contains(filter))
                {
                    // Device
                    info.DeviceID = queryObj["DeviceID"].ToString();
                    info.PNPDeviceID = queryObj["PNPDeviceID"].ToString();
                    info.Name = queryObj["Name"].ToString();
                    info.Manufacturer = queryObj["Manufacturer"].ToString();
                    info.Description = queryObj["Description"].ToString();
                    info.Caption = queryObj["Caption"].ToString();

                    // Driver
                    info.ClassGUID = queryObj["ClassGUID"].ToString();
                    // IsConnected is true only when a present PnP entity matches. The
                    // signed-driver search below runs regardless, so driver fields can be filled
                    // for a device that is not connected.
                    info.IsConnected = true;
                    break;
                }
            }

            // Properties only available in a signed driver
            searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPSignedDriver");
            foreach (ManagementObject queryObj in searcher.Get())
            {
                if (Convert.ToString(queryObj["DeviceID"]).Contains(filter))
                {
                    // The INF is read from %SystemRoot%\inf under the name the driver entry gives.
                    IniFile inf = new IniFile(Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "inf", queryObj["InfName"].ToString()), true);
                    if (inf.FileExists() == true)
                    {
                        // Get version, convert to date
                        string ver = inf.Read("DriverVer", "Version");
                        try
                        {
                            // Convert from format mm/dd/yyyy to date
                            // First strip out the version number that follows the date
                            string[] strArr = ver.Substring(0, ver.IndexOf(',')).Split('/');
                            info.DriverDate = new DateTime(Convert.ToInt32(strArr[2]), Convert.ToInt32(strArr[0]), Convert.ToInt32(strArr[1]));
                        }
                        catch
                        {
                            // On any error, set to a default date
                            info.DriverDate = new DateTime(1970, 1, 1);
                        }
                    }
                    else
                    {
                       info.DriverDate = new DateTime(1970, 1, 1);
                    }

                    info.DriverProvider = queryObj["DriverProviderName"].ToString();
                    info.DriverVersion = queryObj["DriverVersion"].ToString();
                    info.Location = queryObj["Location"].ToString();
                    // This is filled from DriverProviderName, the same source as DriverProvider.
                    info.SigningAuthority = queryObj["DriverProviderName"].ToString();
                    break;
                }
            }
            // A DeviceInfo is always returned, never null. Fields with no match keep their
            // constructor defaults.
            return info;
        }

    }
        
    /// <summary>
    /// Message handler for detecting device connection and disconnections
    /// Do NOT use this class directly.  Use UsbDeviceManager instead.
    /// </summary>
    internal class DeviceManagerMessageHandler : Form
    {
        // Structures and enumerations for Windows API interaction

        /// <summary>
        /// Windows device notification structure (DEV_BROADCAST_DEVICEINTERFACE)
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            internal int dbcc_size;
            internal int dbcc_devicetype;
            internal int dbcc_reserved;
            internal Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            internal string dbcc_name;
        }

        /// <summary>
        /// Windows message notification type.
        /// </summary>
        private enum NotificationType
        {
            DeviceArrival,
            DeviceRemoval
        }

        /// <summary>
        /// DLL interface for handling device notification messages.
        /// </summary>
        internal delegate void NotifyDeviceStateChange(uint vid, uint pid, UsbDeviceManager.UsbDeviceState cstate);

        /// <summary>
        /// Private native methods handler class.
        /// </summary>
        private class NativeMethods
        {
            /// <summary>
            /// DLL function to register device notifications
            /// </summary>
            /// <param name="recipient">Window handle.</param>
            /// <param name="notificationFilter">Notification filter structure.</param>
            /// <param name="flags">Flags to apply.</param>
            /// <returns>Result of the registration.</returns>
            [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            internal static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

            [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            internal static extern bool UnregisterDeviceNotification(IntPtr handle);
            [DllImport("Cfgmgr32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            internal static extern uint CMP_WaitNoPendingInstallEvents(uint timeout);
        }

        #region Constants
        private const int DRIVER_INSTALL_MAX_WAIT_TIME_ms = 20000;
        private const int DRIVER_INSTALL_WAIT_INTERVAL_ms = 200;

        // CMP_WaitNoPendingInstallEvents return values
        private const uint WAIT_OBJECT_0 = 0x0;
        private const uint WAIT_TIMEOUT = 258;
        private const uint WAIT_FAILED = 0xFFFFFFFF;

        // Windows message types
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVALCOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 0x05;

        // Device tyoe to look out for on notifications
        private static readonly Guid GUID_DEVINTERFACE_USB_DEVICE = Guid.Parse("{A5DCBF10-6530-11D2-901F-00C04FB951ED}");
        #endregion

        private IntPtr notificationHandle;
        private IntPtr windowHandle;
        private NotifyDeviceStateChange callback;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Class constructor
        /// </summary>
        internal DeviceManagerMessageHandler(NotifyDeviceStateChange callback)
        {
            InitializeComponent();
            FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.Load += new EventHandler(this.FormLoad);
            this.FormClosing += new FormClosingEventHandler(this.FormExit);
            this.callback = callback;
        }

        /// <summary>
        /// Called when the app is started.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FormLoad(object sender, EventArgs e)
        {
            // The window has zero size, no border and no taskbar entry, so it stays invisible. It
            // exists only to own the handle that receives WM_DEVICECHANGE.
            Size = new System.Drawing.Size(0, 0);
            this.RegisterUsbDeviceNotification(Handle);
        }

        /// <summary>
        /// Called when the app is closed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FormExit(object sender, FormClosingEventArgs e)
        {
            // Nothing to do yet
        }

        /// <summary>
        /// Registers the application for USB device notificalty messages.
        /// </summary>
        /// <param name="windowHandle"></param>
        private void RegisterUsbDeviceNotification(IntPtr windowHandle)
        {
            DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new DEV_BROADCAST_DEVICEINTERFACE
            {
                dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE,
                dbcc_reserved = 0,
                dbcc_name = string.Empty,
                dbcc_classguid = GUID_DEVINTERFACE_USB_DEVICE
            };

            // Fill in size 
            devBroadcastDeviceInterface.dbcc_size = Marshal.SizeOf(devBroadcastDeviceInterface);

            IntPtr notificationFilter = Marshal.AllocHGlobal(devBroadcastDeviceInterface.dbcc_size);
            Marshal.StructureToPtr(devBroadcastDeviceInterface, notificationFilter, true);
            // A flags value of 0 means the first argument is a window handle. The returned handle
            // is kept for UnregisterDeviceNotification in Shutdown.
            notificationHandle = NativeMethods.RegisterDeviceNotification(windowHandle, notificationFilter, 0);
            Marshal.FreeHGlobal(notificationFilter);
        }

        /// <summary>
        /// Shutdown the handler.
        /// Do NOT terminate the program until this call has been made.
        /// </summary>
        internal void Shutdown()
        {
            // Clean up before we shutdown
            NativeMethods.UnregisterDeviceNotification(notificationHandle);
            // Closing runs after unregistering, so no notification arrives for a closed window.
            this.Close();
        }

        /// <summary>
        /// Window message handler
        /// </summary>
        /// <param name="m"></param>
        protected override void WndProc(ref Message m)
        {
            // Default processing runs first. Device messages are then inspected in addition, not
            // instead.
            base.WndProc(ref m);

            switch (m.Msg)
            {
                case WM_DEVICECHANGE:
                    switch ((int)m.WParam)
                    {
                        case DBT_DEVICEARRIVAL:
                            InspectNotification(NotificationType.DeviceArrival, ref m);
                            break;
                        case DBT_DEVICEREMOVALCOMPLETE:
                            InspectNotification(NotificationType.DeviceRemoval, ref m);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// A USB device adds to the PnP manager device node tree is slow. Although Windows notifies the application 
        /// of driverless USB device connection (e. g. WinUSB device) in less than 1 second, the application for 
        /// the USB device often starts to use the device after the notification. The enumeration or connection 
        /// of USB device also fails.
        /// From the Microsoft site:
        /// https://www.microsoft.com/en-us/download/details.aspx?id=46011
        /// Usage of the CfgMgr32 APIs will guarantee that the USB device is fully enumerated. Getting the 
        /// notification for USB device arrive and starting read-write operation upon it immediately 
        /// does not guarantee that the device is fully enumerated.
        /// 
        /// The application should call the CfgMgr32 wait function "CMP_WaitNoPendingInstallEvents" 
        /// to ensure that the USB device is fully enumerated to the host stack. The device can then be 
        /// opened reliably with the help of device interface GUID notification to start using it for transfers. 

        /// </summary>
        /// <param name="timeout"></param>
        internal bool WaitForPendingDriverInstallations(uint timeout)
        {
            // Returns true only when the call returns 0 (WAIT_OBJECT_0). WAIT_TIMEOUT and
            // WAIT_FAILED both give false. The timeout is in ms.
            return NativeMethods.CMP_WaitNoPendingInstallEvents(timeout) == 0;
        }

        /// <summary>
        /// Inspect the device notification message and to the device state change callback.
        /// </summary>
        /// <param name="type">Notification type</param>
        /// <param name="msg">Message</param>
        private void InspectNotification(NotificationType type, ref Message msg)
        {
            // A zero LParam carries no broadcast header to read, so the message is ignored.
            if (msg.LParam != IntPtr.Zero)
            {
                // Get the notification header
                DEV_BROADCAST_DEVICEINTERFACE device = (DEV_BROADCAST_DEVICEINTERFACE) Marshal.PtrToStructure(msg.LParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));

                // Ensure it is a device interface notification
                if (device.dbcc_devicetype == DBT_DEVTYP_DEVICEINTERFACE)
                {
                    try
                    {
                        // Break down into VID and PID and convert to uint
                        string[] items = device.dbcc_name.Split('#');
                        string[] connectors = items[1].Split('&');
                        uint vid = Convert.ToUInt32(connectors[0].Split('_')[1], 16);
                        uint pid = Convert.ToUInt32(connectors[1].Split('_')[1], 16);

                        // This callback is HandleMessageCallback. It only queues the change, so
                        // this window thread returns quickly while the worker delivers it.
                        this.callback(vid, pid, (type == NotificationType.DeviceArrival) ? UsbDeviceManager.UsbDeviceState.Connected : UsbDeviceManager.UsbDeviceState.NotConnected);
                    }
                    catch { }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "DeviceManagerMessageHandler";
        }

    }

    /// <summary>
    /// Managed class for libUCCManaged library.
    /// </summary>
    public class UsbCommonCoreManaged
    {
        #region DLL Functions

        /// <summary>
        /// Private native methods handler class
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// Initialise the Usb Common Core library.
            /// </summary>
            /// <param name="deviceGuid">Device identifier string.</param>
            /// <param name="handle">Device handle</param>
            /// <param name="ioTimeout">Requested data transfer timeout.</param>
            /// <param name="xferPayloadSize">Size of the data transfer payload for each transfer.</param>
            /// <returns>libucc status code.</returns>
            [DllImport("libucc.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern int Initialise(ref Guid deviceGuid, ref IntPtr handle, int ioTimeout, int xferPayloadSize);

            /// <summary>
            /// Read data from device.
            /// </summary>
            /// <param name="handle">Device handle.</param>
            /// <param name="buffer">Read buffer</param>
            /// <param name="bufferLen">Data buffer length.</param>
            /// <returns>libucc status code.</returns>
            [DllImport("libucc.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern unsafe int ReadData(IntPtr handle, byte* buffer, int bufferLen, ref int dataLen, int timeout);

            /// <summary>
            /// Write data to device.
            /// </summary>
            /// <param name="handle">Device handle.</param>
            /// <param name="buffer">Write buffer.</param>
            /// <param name="dataLen">Data size to write.</param>
            /// <returns>libucc status code.</returns>
            [DllImport("libucc.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern unsafe int WriteData(IntPtr handle, byte* buffer, int dataLen);

            /// <summary>
            /// Shutdown the Usb Common Core library.
            /// </summary>
            /// <param name="handle">Device handle.</param>
            /// <returns>libucc status code.</returns>
            [DllImport("libucc.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern int Shutdown(IntPtr handle);

            /// <summary>
            /// Is the device connected.
            /// </summary>
            /// <param name="handle">Device handle.</param>
            /// <returns>Tre if connected, otherwise false.</returns>
            [DllImport("libucc.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern bool IsConnected(IntPtr handle);

            /// <summary>
            /// Find a device with the notification registered.
            /// </summary>
            /// <param name="vid">VID</param>
            /// <param name="pid">PID</param>
            /// <returns>True if device found, otherwise false.</returns>
            [DllImport("libucc.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern bool FindDevice(uint vid, uint pid);
        }

        #endregion

        public enum WriteMode {
            Immediate,
            Cache
        }

        #region Constants
        /// <summary>
        /// The cache flush thread polls every 5 ms. A writer waits up to 500 ms for room in the
        /// cache.
        /// </summary>
        private const int WRITE_INTERVAL_ms = 5;
        private const int WRITE_WAIT_TIME_ms = 500;
        #endregion

        #region Member Variables
        private DependencyResolver dependencyResolver;

        private IntPtr handle;
        private Guid deviceId;
        private int ioTimeout;
        private int xferPayloadSize;
        private byte[] readBuffer;
        private byte[] writeBuffer;
        private WriteMode writeMode;
        private bool shutdownRequested;
        private CancellationTokenSource shutdownCancellationSource;

        /// <summary>
        /// Set by WriteData when the cache has no room, to make the flush thread send at once.
        /// </summary>
        private System.Threading.ManualResetEvent writeSemaphore;
        /// <summary>
        /// Number of cached bytes waiting in writeBuffer, between 0 and xferPayloadSize. It is
        /// guarded by the writeBuffer lock.
        /// </summary>
        private int writeBufferLen;
        /// <summary>
        /// Set by the flush thread after each flush, to release a writer waiting for room.
        /// </summary>
        private System.Threading.ManualResetEvent writeWaitSemaphore;
        private object readLock;
        private object writeLock;
        #endregion

        private bool initialised = false;

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="deviceId">Requested device ID</param>
        /// <param name="ioTimeout">Requested IO timeout in ms</param>
        /// <param name="xferPayloadSize">Requested data transfer payload size</param>
        public UsbCommonCoreManaged(Guid deviceId, int ioTimeout, int xferPayloadSize, WriteMode writeMode)
        {
            this.dependencyResolver = new DependencyResolver();

            this.deviceId = deviceId;
            this.ioTimeout = ioTimeout;
            this.xferPayloadSize = xferPayloadSize;
            this.writeMode = writeMode;
            this.shutdownCancellationSource = new CancellationTokenSource();
            this.shutdownRequested = false;
            this.writeSemaphore = new System.Threading.ManualResetEvent(false);
            this.writeBufferLen = 0;
            this.writeWaitSemaphore = new System.Threading.ManualResetEvent(false);
            this.readLock = new object();
            this.writeLock = new object();
        }

        /// <summary>
        /// Initialise the managed class instance so that it can
        /// interact with the library.
        /// </summary>
        /// <returns>Initialisation  state.</returns>
        public int Initialise()
        {
            int result = -1;
            // Buffers and the cache thread exist only after the library returns 0. On any other
            // status, reads and writes keep returning -1.
            result = NativeMethods.Initialise(ref this.deviceId, ref this.handle, this.ioTimeout, this.xferPayloadSize);
            if (result == 0){
                this.readBuffer = new byte[this.xferPayloadSize];
                this.writeBuffer = new byte[this.xferPayloadSize];
                this.initialised = true;
                if (this.writeMode == WriteMode.Cache) {
                    WriteManagerThread();
                }
            }
            return result;
        }

        /// <summary>
        /// Search for a specific device.
        /// </summary>
        /// <param name="vid">Device VID</param>
        /// <param name="pid">Device PID</param>
        /// <returns>True if device found, otherwise false.</returns>
        public bool FindDevice(uint vid, uint pid)
        {
            return NativeMethods.FindDevice(vid, pid);
        }

        /// <summary>
        /// Shutdown the library safely.
        /// </summary>
        /// <returns>Shutdown result.</returns>
        public int Shutdown()
        {
            int result = -2;
            // The flag and the cancel come first, so the flush thread stops before the locks are
            // taken.
            this.shutdownRequested = true;
            this.shutdownCancellationSource.Cancel();
            // Returns -2 when the library was never initialised. Locks are taken readLock then
            // writeLock, so no read or write is in progress when the handle is released.
            if (this.initialised)
            {
                lock (this.readLock)
                {
                    lock (this.writeLock)
                    {
                        try
                        {
                            result = NativeMethods.Shutdown(this.handle);
                            // A zeroed handle and the cleared flag make later reads and writes
                            // return -1 without calling the library.
                            this.handle = System.IntPtr.Zero;
                            this.initialised = false;
                        }
                        catch { }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Check that the driver is connected.
        /// </summary>
        /// <returns>True if connected, otherwise False.</returns>
        public bool IsConnected()
        {
            return NativeMethods.IsConnected(this.handle);
        }

        /// <summary>
        /// Read data from the device.
        /// </summary>
        /// <param name="buffer">Read buffer.</param>
        /// <returns>Number of data bytes read.</returns>
        public unsafe int ReadData(ref byte[] buffer)
        {
            int dataLen = 0;
            int result = -1;
            if (this.initialised)
            {
                lock (this.readLock)
                {
                    fixed (byte* pCurrentMsg = this.readBuffer)
                    {
                        // The library reads up to xferPayloadSize bytes into the internal buffer,
                        // and the data is then copied to the caller.
                        result = NativeMethods.ReadData(this.handle, pCurrentMsg, this.xferPayloadSize, ref dataLen, this.ioTimeout);
                    }
                    // Bytes beyond the caller's buffer length are dropped.
                    dataLen = Math.Min(buffer.Length, dataLen);
                    Buffer.BlockCopy(this.readBuffer, 0, buffer, 0, dataLen);
                }
            }
            // Returns the byte count on success, otherwise the library status, or -1 if not
            // initialised.
            return (result == 0) ? dataLen : result;
        }

        unsafe private void WriteManagerThread()
        {
            Task.Factory.StartNew(() =>
            {
                while (!this.shutdownRequested)
                {
                    bool forceWrite;
                    // Wakes every 5 ms. A signal means a writer needs room and forces a flush.
                    // Otherwise any cached bytes are flushed, so a cached write is sent within
                    // about 5 ms.
                    if (this.writeSemaphore.WaitOne(WRITE_INTERVAL_ms))
                    {
                        forceWrite = true;
                    }
                    else
                    {
                        lock (this.writeBuffer)
                        {
                            forceWrite = this.writeBufferLen > 0;
                        }
                    }

                    // Once shutdown is requested, bytes still in the cache are not sent.
                    if (forceWrite && !this.shutdownRequested)
                    {
                        // The writeBuffer array is also the lock for writeBufferLen and the cache
                        // contents. WriteData takes the same lock before touching either.
                        lock (this.writeBuffer)
                        {
                            fixed (byte* pCurrentMsg = this.writeBuffer)
                            {
                                lock (this.writeLock)
                                {
                                    // The write status is not checked. The cache is emptied below
                                    // whatever the result.
                                    NativeMethods.WriteData(this.handle, pCurrentMsg, this.writeBufferLen);
                                }
                            }
                            this.writeBufferLen = 0;
                            // writeSemaphore is reset before writeWaitSemaphore is set, so a
                            // forced flush is not repeated for the writer that asked for it.
                            this.writeSemaphore.Reset();
                            this.writeWaitSemaphore.Set();
                        }
                    }
                }
            }, shutdownCancellationSource.Token);
        }

        /// <summary>
        /// Write data to the device.
        /// </summary>
        /// <param name="buffer">Write buffer.s</param>
        /// <returns>Library status code.</returns>
        unsafe public int WriteData(byte[] buffer)
        {
            int result = -1;
            if (initialised)
            {
                // Data longer than one transfer payload is never written, and -1 is returned.
                if (buffer.Length <= this.xferPayloadSize)
                {
                    switch (this.writeMode)
                    {
                        case WriteMode.Immediate:
                            lock (this.writeLock)
                            {
                                Buffer.BlockCopy(buffer, 0, this.writeBuffer, 0, buffer.Length);
                                fixed (byte* pCurrentMsg = this.writeBuffer)
                                {
                                    result = NativeMethods.WriteData(this.handle, pCurrentMsg, buffer.Length);
                                }
                            }
                            break;
                        case WriteMode.Cache:
                            bool wait;
                            bool writeOk = false;
                            lock (this.writeBuffer)
                            {
                                // Tests whether the new data fits in the remaining space. With a
                                // payload of 64, 40 cached and 30 new, 30 > 24, so the writer must
                                // wait for a flush.
                                wait = buffer.Length > (this.xferPayloadSize - this.writeBufferLen);
                                if (wait)
                                {
                                    // Reset before signalling the flush thread. A set left over
                                    // from an earlier flush must not count as room for this write.
                                    this.writeWaitSemaphore.Reset();
                                }
                                else
                                {
                                    writeOk = true;
                                }
                            }
                            if (wait)
                            {
                                this.writeSemaphore.Set();
                                // Waits at most 500 ms for the flush. On timeout the data is not
                                // cached and -2 is returned.
                                if (this.writeWaitSemaphore.WaitOne(WRITE_WAIT_TIME_ms))
                                {
                                    writeOk = true;
                                }
                            }
                            if (writeOk) {
                                lock (this.writeBuffer)
                                {
                                    // Room is checked again because another writer may have filled
                                    // the cache after the flush. If it is still full, the result
                                    // stays -1.
                                    if (buffer.Length <= (this.xferPayloadSize - this.writeBufferLen))
                                    {
                                        Buffer.BlockCopy(buffer, 0, this.writeBuffer, this.writeBufferLen, buffer.Length);
                                        this.writeBufferLen += buffer.Length;
                                        // 0 means the data is cached, not yet sent to the device.
                                        result = 0;
                                    }
                                }
                            }
                            else
                            {
                                result = -2;
                            }
                            break;
                    }
                }
            }
            return result;
        }
    }
}
