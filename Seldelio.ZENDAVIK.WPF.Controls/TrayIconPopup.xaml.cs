using System.Windows.Controls;
using Seldelio.ZENDAVIK.WPF.Controls.ViewModels;
using System.Windows.Input;
using System.Windows;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.WPF.Controls
{
    /// <summary>
    /// Interaction logic for TrayIconPopup.xaml
    /// </summary>
    public partial class TrayIconPopup : UserControl
    {
        public TrayIconPopupViewModel vm;

        private TrayIconPopupOptions.RootDoubleClickHandler SenderRootDoubleClickHandler;

        /// <summary>
        /// options must be non-null. Its values are copied once, so later changes to options do not
        /// reach the popup; update vm instead.
        /// </summary>
        public TrayIconPopup(TrayIconPopupOptions options)
        {
            vm = new TrayIconPopupViewModel(options.BBMode, options.BBText);

            this.SenderRootDoubleClickHandler = options.DoubleClickHandler;

            vm.IsHardwareConnected = options.IsHardwareConnected;
            vm.IsUsbConnected = options.IsUsbConnected;
            vm.IsTcpIpConnected = options.IsTcpIpConnected;
            vm.IsXapiConnectionSevered = options.IsXapiConnectionSevered;

            // DataContext is set before InitializeComponent so bindings resolve against the filled
            // view model.
            this.DataContext = vm;
            this.InitializeComponent();
        }

        private void RootMouseDownHandler(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button double-click fires the handler, on the second press; a null
            // handler is ignored.
            if ((e.ChangedButton == MouseButton.Left) && (e.ClickCount == 2) && (this.SenderRootDoubleClickHandler != null))
            {
                this.SenderRootDoubleClickHandler();
            }
        }
    }

    /// <summary>
    /// Defaults: all connection flags false, BBText null, BBMode the enum's zero value.
    /// </summary>
    public class TrayIconPopupOptions
    {
        public delegate void RootDoubleClickHandler();

        public bool IsHardwareConnected = false;
        public bool IsUsbConnected = false;
        public bool IsTcpIpConnected = false;
        public RootDoubleClickHandler DoubleClickHandler;
        public bool IsXapiConnectionSevered = false;

        public BulletinBarMode BBMode;
        public string BBText = null;
    }
}
