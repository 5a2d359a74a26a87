/*
 * Backs the tray icon popup through INotifyPropertyChanged. Four connection flags feed a status
 * text, a status brush and two icon visibilities, while a bulletin bar mode and text set at
 * construction feed the bar's visibility, colours and icon. Each flag setter stores its value and
 * then re-announces every derived connection property, so bound views re-read them. Brushes are
 * looked up in the application's resources by ComponentResourceKey on every read, and bar icons
 * come from one resource dictionary shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace Seldelio.ZENDAVIK.WPF.Controls.ViewModels {

    public class TrayIconPopupViewModel : INotifyPropertyChanged {

        /******************************************************
         * 
         * Instance member variables
         * 
         * 
         *****************************************************/
        private Boolean isHardwareConnected;
        private Boolean isUsbConnected;
        /// <summary>
        /// When true, this flag takes precedence over the hardware flag in both the status text and
        /// the status brush.
        /// </summary>
        private Boolean isXapiConnectionSevered;
        private Boolean isTcpIpConnected;

        /// <summary>
        /// Only the constructor assigns this field, and every bulletin bar getter switches on it.
        /// </summary>
        private Support.Types.BulletinBarMode bulletinBarMode;
        private String bulletinBarText;

        public Boolean IsHardwareConnected {
            get {

                return isHardwareConnected;
            }
            set {
                // The new value is not compared with the old one, so assigning the same value
                // still raises all four derived notifications.
                isHardwareConnected = value;
                UpdateExtConnectionState();
            }
        }

        public Boolean IsUsbConnected {
            get {
                return isUsbConnected;
            }
            set {
                isUsbConnected = value;
                UpdateExtConnectionState();
            }
        }

        public Boolean IsTcpIpConnected {
            get {
                return isTcpIpConnected;
            }
            set {
                isTcpIpConnected = value;
                UpdateExtConnectionState();
            }
        }

        public Boolean IsXapiConnectionSevered {
            get {
                return isXapiConnectionSevered;
            }
            set {
                isXapiConnectionSevered = value;
                UpdateExtConnectionState();
            }
        }

        /// <summary>
        /// These names are string literals, so each must match its property name exactly; renaming
        /// a derived property without updating its string here leaves its binding showing the old
        /// value.
        /// </summary>
        private void UpdateExtConnectionState () {
            OnPropertyChanged("USBTrayIconVisibility");
            OnPropertyChanged("TCPIPTrayIconVisibility");
            OnPropertyChanged("ExtConnectionStateText");
            OnPropertyChanged("ExtConnectionStateColour");
        }

        /*******************************************************
        * 
        * External Connection Settings Bindings
        * 
        *******************************************************/
        public String ExtConnectionStateText {
            get {
                // The severed case is checked first: with severed true and hardware true, the text
                // is UNKNOWN, not CONNECTED.
                if (isXapiConnectionSevered) {
                    return "UNKNOWN";
                } else {
                    return (isHardwareConnected)?("CONNECTED"):("NOT CONNECTED");
                }
            }
        }

        public Brush ExtConnectionStateColour {
            get {
                if (isXapiConnectionSevered) {
                    // TryFindResource returns null when the key is absent, and the as cast also
                    // yields null for a resource that is not a Brush, so a binding may receive
                    // null.
                    return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioDarkBlue" }) as Brush;
                } else {
                    return (isHardwareConnected) ?
                        (Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioGreenOkay" }) as Brush) :
                        (Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioRedAlert" }) as Brush);
                }
            }
        }

        public System.Windows.Visibility USBTrayIconVisibility {
            get {
                // Hidden, rather than Collapsed, keeps the icon's layout space reserved, so
                // surrounding elements do not shift when the USB state changes.
                return (isUsbConnected) ? (System.Windows.Visibility.Visible) : (System.Windows.Visibility.Hidden);
            }
        }

        public System.Windows.Visibility TCPIPTrayIconVisibility  {
            get {
                return (isTcpIpConnected) ? (System.Windows.Visibility.Visible) : (System.Windows.Visibility.Hidden);
            }
        }

        /*******************************************************
         * 
         * Bulletin Bar Binding
         * 
         *******************************************************/

        /// <summary>
        /// This is intentionally non user-settable.
        /// </summary>
        public Support.Types.BulletinBarMode BulletinBarMode {
            get {
                return bulletinBarMode;
            }
        }

        public System.Windows.Visibility BulletinBarVisibility {
            get {
                 // Only OFF collapses the bar; INFO, CAUTION, ERROR and any other mode show it.
                 // Collapsed, unlike Hidden, frees the space the bar takes.
                 return (bulletinBarMode == Support.Types.BulletinBarMode.OFF) ? (System.Windows.Visibility.Collapsed) : (System.Windows.Visibility.Visible);
            }
            set { }
        }

        /// <summary>
        /// Setter does nothing by design.
        /// No setter invocations should ever be performed.
        /// </summary>
        public String BulletinBarText {
            get { return bulletinBarText; }
            set { }
        }

        public Brush BulletinBarBackground {
            get {
                // The default branch covers OFF and any mode without its own case, and gives the
                // dark blue background.
                switch(bulletinBarMode) {
                    case Support.Types.BulletinBarMode.INFO:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioBlueInfo" }) as Brush;
                    case Support.Types.BulletinBarMode.CAUTION:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioYellowCaution" }) as Brush;
                    case Support.Types.BulletinBarMode.ERROR:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioRedAlert" }) as Brush;
                    default:
                        return Application.Current.TryFindResource(new ComponentResourceKey() {ResourceId = "SeldelioDarkBlue" }) as Brush;
                }
            }
        }

        public Brush BulletinBarForeground {
            get {
                // Only CAUTION gets the dark foreground, paired with that mode's yellow
                // background; every other mode uses white.
                switch(bulletinBarMode) {
                    case Support.Types.BulletinBarMode.INFO:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioWhite" }) as Brush;
                    case Support.Types.BulletinBarMode.CAUTION:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioLightBlack" }) as Brush;
                    case Support.Types.BulletinBarMode.ERROR:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioWhite" }) as Brush;
                    default:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioWhite" }) as Brush;
                }
            }
        }
        
        /// <summary>
        /// Because the field is static, the dictionary is created and its Source loaded once, when
        /// the type is initialised, and then shared by every instance; a load failure surfaces on
        /// the class's first use.
        /// </summary>
        private static System.Windows.ResourceDictionary customIcons = new System.Windows.ResourceDictionary() {
            Source = new Uri("pack://application:,,,/libvsgcontrols;component/Icons/CustomIcons.xaml", UriKind.RelativeOrAbsolute)
        };

        public System.Windows.Media.VisualBrush BulletinBarIcon {
            get {
                // Each read builds a new VisualBrush around the Canvas stored under the mode's
                // key. If the key is missing or its entry is not a Canvas, Visual is null and the
                // brush paints nothing.
                switch (bulletinBarMode) {
                    case Support.Types.BulletinBarMode.ERROR:
                        return new System.Windows.Media.VisualBrush() {
                            Visual = customIcons["mui_event_error"] as System.Windows.Controls.Canvas
                        };
                    case Support.Types.BulletinBarMode.CAUTION:
                        return new System.Windows.Media.VisualBrush() {
                            Visual = customIcons["mui_event_warning"] as System.Windows.Controls.Canvas
                        };
                    case Support.Types.BulletinBarMode.INFO:
                        return new System.Windows.Media.VisualBrush() {
                            Visual = customIcons["mui_information_outline"] as System.Windows.Controls.Canvas
                        };
                    default:
                        return new System.Windows.Media.VisualBrush() {
                            Visual = customIcons["mui_event_unknown"] as System.Windows.Controls.Canvas
                        };
                }
            }
        }

        /// <summary>
        /// Announces the five bar-derived properties so that bound views re-read them from the mode
        /// and text.
        /// </summary>
        private void UpdateBulletinBar() {
            OnPropertyChanged("BulletinBarVisibility");
            OnPropertyChanged("BulletinBarBackground");
            OnPropertyChanged("BulletinBarForeground");
            OnPropertyChanged("BulletinBarIcon");
            OnPropertyChanged("BulletinBarText");
        }

        /// <summary>
        /// The connection flags start false, so a new instance reports NOT CONNECTED with the red
        /// alert brush and both connection icons Hidden until a setter runs.
        /// </summary>
        public TrayIconPopupViewModel(Support.Types.BulletinBarMode bbMode, String bbText) {
            this.bulletinBarMode = bbMode;
            this.bulletinBarText = bbText;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns and notifies only when the default equality comparer sees a change, and returns
        /// whether it did. CallerMemberName fills propertyName with the calling property's name, so
        /// a setter needs no string. For example, with field 3 and value 3 it returns false and
        /// raises no event; with value 4 it stores 4, raises one event and returns true.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null) {
            if (!EqualityComparer<T>.Default.Equals(field, value)) {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The parameter defaults to the calling member's name; the update helpers pass names
        /// explicitly because they announce other properties. The null check skips raising the
        /// event when nothing has subscribed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string caller = null) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(caller));
            }
        }
    }
}
