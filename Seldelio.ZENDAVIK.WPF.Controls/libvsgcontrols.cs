namespace Seldelio.ZENDAVIK.WPF.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    /// <summary>
    /// The properties here carry no metadata, so Text defaults to null, IsSelected defaults to
    /// false, and no callbacks run when they change.
    /// </summary>
    public class PConnectedApplication : ContentControl
    {
        public string Text
        {
            get
            {
                return (string)this.GetValue(TextProperty);
            }
            set
            {
                this.SetValue(TextProperty, value);
            }
        }

        public bool IsSelected
        {
            get
            {
                return (bool)this.GetValue(IsSelectedProperty);
            }
            set
            {
                this.SetValue(IsSelectedProperty, value);
            }
        }

        /* Dependency properties */

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(PConnectedApplication));

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(PConnectedApplication));
    }
}
namespace Seldelio.ZENDAVIK.WPF.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// Docking button to launch a ZENDAVIK applet.
    /// </summary>
    public class PDockShortcut : Button
    {
        private const double DefaultIconDimension = 60.0;

        /// <summary>
        /// Loaded once when the type is first used and shared by every PDockShortcut. The key in
        /// IconSource must name a Canvas in this dictionary.
        /// </summary>
        private static ResourceDictionary customIcons = new ResourceDictionary()
        {
            Source = new Uri("pack://application:,,,/libvsgcontrols;component/Icons/CustomIcons.xaml", UriKind.RelativeOrAbsolute),
        };

        /**************************
         * Dependency Properties
         **************************/

        public static readonly DependencyProperty IconSourceProperty =
            DependencyProperty.Register("IconSource", typeof(string), typeof(PDockShortcut), new PropertyMetadata(string.Empty, IconSourceChanged));

        /// <summary>
        /// Changing NoText drives TextVisibility through NoTextChanged, so templates can bind to
        /// TextVisibility directly.
        /// </summary>
        public static readonly DependencyProperty NoTextProperty =
            DependencyProperty.Register("NoText", typeof(bool), typeof(PDockShortcut), new PropertyMetadata(false, NoTextChanged));

        public static readonly DependencyProperty TextVisibilityProperty =
            DependencyProperty.Register("TextVisibility", typeof(Visibility), typeof(PDockShortcut));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(PDockShortcut));

        public static readonly DependencyProperty IconBrushProperty =
            DependencyProperty.Register("IconBrush", typeof(Brush), typeof(PDockShortcut));

        /// <summary>
        /// The default applies until a value is set. Only a later value of zero is turned back into
        /// the default.
        /// </summary>
        public static readonly DependencyProperty IconWidthProperty =
            DependencyProperty.Register("IconWidth", typeof(double), typeof(PDockShortcut), new PropertyMetadata(DefaultIconDimension, IconWidthChanged));

        public static readonly DependencyProperty IconHeightProperty =
            DependencyProperty.Register("IconHeight", typeof(double), typeof(PDockShortcut), new PropertyMetadata(DefaultIconDimension, IconWHeightChanged));

        /***********************
         * Public Properties
         ***********************/

        /// <summary>
        /// Source of the Docked Applet Icon
        /// </summary>
        public string IconSource
        {
            get
            {
                return (string)this.GetValue(IconSourceProperty);
            }

            set
            {
                this.SetValue(IconSourceProperty, value);
            }
        }

        /// <summary>
        /// Event to handle when the icon path is updated
        /// </summary>
        /// <param name="o"></param>
        /// <param name="args"></param>
        private static void IconSourceChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            // WPF does not run this callback for the registered default of an empty string, so
            // IconBrush stays null until IconSource is first set.
            PDockShortcut instance = o as PDockShortcut;

            if (instance != null)
            {
                // A key missing from the dictionary yields a brush with no visual. A resource that
                // is not a Canvas throws InvalidCastException here.
                instance.IconBrush = new VisualBrush()
                {
                    Visual = (Canvas)customIcons[instance.IconSource],
                };
            }
        }

        /// <summary>
        /// Boolean indicating if this docking shortcut has no text to display
        /// </summary>
        public bool NoText
        {
            get
            {
                return (bool)this.GetValue(NoTextProperty);
            }

            set
            {
                this.SetValue(NoTextProperty, value);
            }
        }

        /// <summary>
        /// Event to handle when the NoText boolean gets updated
        /// </summary>
        /// <param name="o"></param>
        /// <param name="args"></param>
        private static void NoTextChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            PDockShortcut instance = o as PDockShortcut;

            if (instance != null)
            {
                // TextVisibility has no registered default other than the enum's, which is
                // Visible, so the text shows until NoText is set to true.
                instance.TextVisibility = instance.NoText ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Visibility of the display text for the docked applet
        /// </summary>
        public Visibility TextVisibility
        {
            get
            {
                return (Visibility)this.GetValue(TextVisibilityProperty);
            }

            set
            {
                this.SetValue(TextVisibilityProperty, value);
            }
        }

        /// <summary>
        /// Displayable text for the dock
        /// </summary>
        public string Text
        {
            get
            {
                return (string)this.GetValue(TextProperty);
            }

            set
            {
                this.SetValue(TextProperty, value);
            }
        }

        /// <summary>
        /// Applet icon from the icon source path
        /// </summary>
        public Brush IconBrush
        {
            get
            {
                return (Brush)this.GetValue(IconBrushProperty);
            }

            set
            {
                this.SetValue(IconBrushProperty, value);
            }
        }

        /// <summary>
        /// Width of the icon displayed in the dock
        /// </summary>
        public double IconWidth
        {
            get
            {
                return (double)this.GetValue(IconWidthProperty);
            }

            set
            {
                this.SetValue(IconWidthProperty, value);
            }
        }

        /// <summary>
        /// Height of the icon displayed in the dock
        /// </summary>
        public double IconHeight
        {
            get
            {
                return (double)this.GetValue(IconHeightProperty);
            }

            set
            {
                this.SetValue(IconHeightProperty, value);
            }
        }

        /// <summary>
        /// Event callback to handle when the icon width dependency property is changed
        /// </summary>
        /// <param name="o">Dependency object the property is associated with</param>
        /// <param name="args">Property changed args</param>
        private static void IconWidthChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            PDockShortcut instance = o as PDockShortcut;

            // Only exactly zero is replaced, with 60, the same value as DefaultIconDimension.
            // Setting it re-enters this callback, which then stops because 60 is not zero.
            // Negative values are left as they are.
            if (instance != null && instance.IconWidth == 0)
            {
                instance.IconWidth = 60;
            }
        }

        /// <summary>
        /// Event callback to handle when the icon height dependency property is changed
        /// </summary>
        /// <param name="o">Dependency object the property is associated with</param>
        /// <param name="args">Property changed args</param>
        private static void IconWHeightChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            PDockShortcut instance = o as PDockShortcut;

            // Same rule as the width: zero becomes 60 and any other value is kept.
            if (instance != null && instance.IconHeight == 0)
            {
                instance.IconHeight = 60;
            }
        }
    }
}
namespace Seldelio.ZENDAVIK.WPF.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Expanding menu item that handles icon and text
    /// </summary>
    public class PExpandingMenuItem : ContentControl
    {
        private const double DefaultIconDimension = 16.0;

        /// <summary>
        /// Each control class loads its own copy of the same icon dictionary, shared by all
        /// instances of that class.
        /// </summary>
        private static ResourceDictionary customIcons = new ResourceDictionary()
        {
            Source = new Uri("pack://application:,,,/libvsgcontrols;component/Icons/CustomIcons.xaml", UriKind.RelativeOrAbsolute),
        };

        /***********************
         * Dependency Properties
         * *********************/

        public static readonly DependencyProperty IconSourceProperty =
            DependencyProperty.Register("IconSource", typeof(string), typeof(PExpandingMenuItem), new PropertyMetadata(string.Empty, IconSourceChanged));

        public static readonly DependencyProperty IconBrushProperty =
            DependencyProperty.Register("IconBrush", typeof(Brush), typeof(PExpandingMenuItem));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(PExpandingMenuItem));

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(PExpandingMenuItem));

        public static readonly DependencyProperty IconWidthProperty =
            DependencyProperty.Register("IconWidth", typeof(double), typeof(PExpandingMenuItem), new PropertyMetadata(DefaultIconDimension, IconWidthChanged));

        public static readonly DependencyProperty IconHeightProperty =
            DependencyProperty.Register("IconHeight", typeof(double), typeof(PExpandingMenuItem), new PropertyMetadata(DefaultIconDimension, IconWHeightChanged));

        /// <summary>
        /// Source of the Docked Applet Icon
        /// </summary>
        public string IconSource
        {
            get
            {
                return (string)this.GetValue(IconSourceProperty);
            }

            set
            {
                this.SetValue(IconSourceProperty, value);
            }
        }

        /// <summary>
        /// Event to handle when the icon path is updated
        /// </summary>
        /// <param name="o"></param>
        /// <param name="args"></param>
        private static void IconSourceChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            // Same lookup as the dock shortcut: IconBrush stays null until IconSource is set, and
            // a resource that is not a Canvas throws.
            PExpandingMenuItem instance = o as PExpandingMenuItem;

            if (instance != null)
            {
                instance.IconBrush = new VisualBrush()
                {
                    Visual = (Canvas)customIcons[instance.IconSource],
                };
            }
        }

        /// <summary>
        /// Icon source from the icon source path
        /// </summary>
        public Brush IconBrush
        {
            get
            {
                return (Brush)this.GetValue(IconBrushProperty);
            }

            set
            {
                this.SetValue(IconBrushProperty, value);
            }
        }

        /// <summary>
        /// Displayable text for the dock
        /// </summary>
        public string Text
        {
            get
            {
                return (string)this.GetValue(TextProperty);
            }

            set
            {
                this.SetValue(TextProperty, value);
            }
        }

        public bool IsSelected
        {
            get
            {
                return (bool)this.GetValue(IsSelectedProperty);
            }

            set
            {
                this.SetValue(IsSelectedProperty, value);
            }
        }

        /// <summary>
        /// Width of the icon displayed in the dock
        /// </summary>
        public double IconWidth
        {
            get
            {
                return (double)this.GetValue(IconWidthProperty);
            }

            set
            {
                this.SetValue(IconWidthProperty, value);
            }
        }

        /// <summary>
        /// Height of the icon displayed in the dock
        /// </summary>
        public double IconHeight
        {
            get
            {
                return (double)this.GetValue(IconHeightProperty);
            }

            set
            {
                this.SetValue(IconHeightProperty, value);
            }
        }

        /// <summary>
        /// Event callback to handle when the icon width dependency property is changed
        /// </summary>
        /// <param name="o">Dependency object the property is associated with</param>
        /// <param name="args">Property changed args</param>
        private static void IconWidthChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            PExpandingMenuItem instance = o as PExpandingMenuItem;

            // Same zero-only fallback as the dock shortcut, but to the 16 default used by menu
            // items.
            if (instance != null && instance.IconWidth == 0)
            {
                instance.IconWidth = DefaultIconDimension;
            }
        }

        /// <summary>
        /// Event callback to handle when the icon height dependency property is changed
        /// </summary>
        /// <param name="o">Dependency object the property is associated with</param>
        /// <param name="args">Property changed args</param>
        private static void IconWHeightChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            PExpandingMenuItem instance = o as PExpandingMenuItem;

            // Zero height falls back to 16, and the re-entrant call stops there.
            if (instance != null && instance.IconHeight == 0)
            {
                instance.IconHeight = DefaultIconDimension;
            }
        }
    }
}
namespace Seldelio.ZENDAVIK.WPF.Controls
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// Message box to display information with specialized handling of exporting CAN log to FLASH
    /// </summary>
    public partial class PExportCanLogMsgBox : SeldelioWindow, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private string message;
        private string messageTitle;
        private DialogResult result = DialogResult.Other;
        private int MinSubfile;
        private int MaxSubfile;
        private int lowerSubfile;
        private int upperSubfile;
        public bool startOutputFilesAtZero;
        private ICommand buttonCommand;
        public string Message
        {
            get
            {
                return this.message;
            }

            set
            {
                this.message = value;
                // Raised by name so the TextBlock bound to Message updates.
                this.OnPropertyChanged("Message");
            }
        }

        public string MessageTitle
        {
            get
            {
                return this.messageTitle;
            }

            set
            {
                this.messageTitle = value;
                this.OnPropertyChanged("MessageTitle");
            }
        }

        /// <summary>
        /// These three raise no change notification, so changes made after the bindings have read
        /// them are not shown.
        /// </summary>
        public Visibility CancelButtonVisibility { get; set; }

        public Visibility OkayButtonVisibility { get; set; }

        public VisualBrush IconBrush { get; set; }

        public PExportCanLogMsgBox()
        {
            this.CanMinimise = false;
            this.CanMaximise = false;
            this.CanResize = false;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            this.CancelButtonVisibility = Visibility.Visible;
            this.OkayButtonVisibility = Visibility.Visible;
 
            this.result = DialogResult.Other;
            // DataContext is set before InitializeComponent so the bindings in the XAML resolve
            // against this dialog as they are created.
            this.DataContext = this;

            this.InitializeComponent();
        }

#region Lower/Upper subfiles
        public int LowerSubfile
        {
            get
            {
                return lowerSubfile;
            }
            set
            {
                lowerSubfile = value;
                // The chosen lower bound becomes the least value the upper box accepts. For
                // example, lower 5 makes 4 invalid in the upper box.
                this.UpperTextBoxValidation.Min = value;
                OnPropertyChanged("LowerSubfile");
                // The checkbox visibility depends on LowerSubfile, so its binding is told to
                // refresh here as well.
                OnPropertyChanged("EnableStartOutputFilesAtZero");
            }
        }

        public int UpperSubfile
        {
            get
            {
                return upperSubfile;
            }
            set
            {
                upperSubfile = value;
                // In the same way, the chosen upper bound caps what the lower box accepts.
                this.LowerTextBoxValidation.Max = value;
                OnPropertyChanged("UpperSubfile");
            }
        }

        public Visibility EnableStartOutputFilesAtZero
        {
            get
            {
                // The checkbox is hidden while the export starts at the first available subfile,
                // and shown for any other lower bound.
                return ((LowerSubfile == MinSubfile) ? Visibility.Collapsed : Visibility.Visible);
            }
        }

        public bool StartOutputFilesAtZero
        {
            get
            {
                // While the lower bound equals the minimum this always reads false. The stored
                // choice is kept, though, so moving the lower bound back off the minimum brings an
                // earlier tick back.
                return ((LowerSubfile == MinSubfile) ? false : startOutputFilesAtZero);
            }
            set
            {
                startOutputFilesAtZero = value;
               OnPropertyChanged("StartOutputFilesAtZero");
            }
        }
#endregion

        /// <summary>
        /// Static show dialog to specify the message
        /// </summary>
        /// <param name="message">Message to display in the message box</param>
        /// <param name="title">Message box title</param>
        /// <returns>The dialog result chosen by the user</returns>
        public static DialogResult Show(string message, string title, ref int lowerExportRange, ref int upperExportRange, out bool startOutputFilesAtZero)
        {
            PExportCanLogMsgBox messageBox = new PExportCanLogMsgBox();

            messageBox.Message = message;
            messageBox.Title = title;

            messageBox.LowerTextBox.Text = lowerExportRange.ToString();
            // Both rules start out covering the full range. The LowerSubfile and UpperSubfile
            // setters below then narrow the other box's rule, so these assignments must come
            // before those setters.
            messageBox.LowerTextBoxValidation.Min = lowerExportRange;
            messageBox.LowerTextBoxValidation.Max = upperExportRange;

            // The upper box is filled with the upper subfile index, as the lower box is with the
            // lower one.
            string upperExportRangeStr = upperExportRange.ToString();
            messageBox.UpperTextBox.Text = upperExportRangeStr;
            messageBox.UpperTextBoxValidation.Min = lowerExportRange;
            messageBox.UpperTextBoxValidation.Max = upperExportRange;

            // MinSubfile is set before LowerSubfile because the LowerSubfile setter raises the
            // change for EnableStartOutputFilesAtZero, which compares against MinSubfile. In the
            // other order the checkbox would be evaluated against the field's default of zero.
            messageBox.MinSubfile = lowerExportRange;
            messageBox.LowerSubfile = messageBox.MinSubfile;
            messageBox.MaxSubfile = upperExportRange;
            messageBox.UpperSubfile = messageBox.MaxSubfile;

            // The stored choice starts false, so the checkbox shows unticked when the lower bound
            // first moves off the minimum.
            messageBox.StartOutputFilesAtZero = false;

            // Blocks until GenericButtonHandler calls Close.
            messageBox.ShowDialog();

            // The range and the flag are written back whichever way the dialog closed, so callers
            // check the returned result before using them.
            lowerExportRange = messageBox.LowerSubfile;
            upperExportRange = messageBox.UpperSubfile;
            startOutputFilesAtZero = messageBox.StartOutputFilesAtZero;

            // Closing the window other than through the two buttons leaves the result at Other,
            // the value it was given at construction.
            return messageBox.result;
        }

        /// <summary>
        /// Button command for handling the buttons
        /// </summary>
        public ICommand ButtonCommand
        {
            get
            {
                if (this.buttonCommand == null)
                {
                    // The command is created on first read and then reused. Its canExecute always
                    // returns true, so the command never disables the buttons.
                    this.buttonCommand = new RelayCommand(
                        param =>
                        {
                            this.GenericButtonHandler(param);
                        },
                        param =>
                        {
                            return true;
                        });
                }

                return this.buttonCommand;
            }
        }

        /// <summary>
        /// Handler to close the dialog based on the button inputs
        /// </summary>
        /// <param name="param"></param>
        private void GenericButtonHandler(object param)
        {
            // The parameter comes from CommandParameter in the XAML. Any other value, including
            // null or a non-string, closes the dialog with Other.
            string buttonCommand = param as string;

            switch (buttonCommand)
            {
                case "Okay":
                    this.result = DialogResult.OK;
                    break;
                case "Cancel":
                    this.result = DialogResult.Cancel;
                    break;
                default:
                    this.result = DialogResult.Other;
                    break;
            }

            this.Close();
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Raises the change only when the value actually differs, and returns whether it did.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                this.OnPropertyChanged(propertyName);
                return true;
            }
            else
            {
                return false;
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            // The handler is copied to a local so a subscriber removed between the null check and
            // the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = this.PropertyChanged;

            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(caller));
            }
        }

        public enum DialogResult
        {
            /// <summary>
            /// OK is zero, so Cancel and Other follow as 1 and 2.
            /// </summary>
            OK = 0,
            Cancel,
            Other
        }
    }
}
namespace Seldelio.ZENDAVIK.WPF.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Custom group box with icon and header text
    /// </summary>
    public class PGroupBox : GroupBox
    {
        private const double DefaultIconDimension = 16.0;

        /// <summary>
        /// Loaded once per type and shared by every PGroupBox.
        /// </summary>
        private static ResourceDictionary customIcons = new ResourceDictionary()
        {
            Source = new Uri("pack://application:,,,/libvsgcontrols;component/Icons/CustomIcons.xaml", UriKind.RelativeOrAbsolute),
        };

        /***********************
         * Dependency Properties
         * *********************/

        public static readonly DependencyProperty IconSourceProperty =
            DependencyProperty.Register("IconSource", typeof(string), typeof(PGroupBox), new PropertyMetadata(string.Empty, IconSourceChanged));

        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register("IsExpanded", typeof(bool), typeof(PGroupBox));

        public static readonly DependencyProperty IconBrushProperty =
            DependencyProperty.Register("IconBrush", typeof(Brush), typeof(PGroupBox));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(PGroupBox));

        public static readonly DependencyProperty IconWidthProperty =
            DependencyProperty.Register("IconWidth", typeof(double), typeof(PGroupBox), new PropertyMetadata(DefaultIconDimension, IconWidthChanged));

        /// <summary>
        /// Source of the Docked Applet Icon
        /// </summary>
        public string IconSource
        {
            get
            {
                return (string)this.GetValue(IconSourceProperty);
            }

            set
            {
                this.SetValue(IconSourceProperty, value);
            }
        }

        /// <summary>
        /// Event to handle when the icon path is updated
        /// </summary>
        /// <param name="o"></param>
        /// <param name="args"></param>
        private static void IconSourceChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            // An unknown key gives an empty brush, and a resource that is not a Canvas throws
            // InvalidCastException.
            PGroupBox instance = o as PGroupBox;

            if (instance != null)
            {
                instance.IconBrush = new VisualBrush()
                {
                    Visual = (Canvas)customIcons[instance.IconSource],
                };
            }
        }

        /// <summary>
        /// Boolean indicated if the group box is expanded or not
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return (bool)this.GetValue(IsExpandedProperty);
            }

            set
            {
                this.SetValue(IsExpandedProperty, value);
            }
        }

        /// <summary>
        /// Icon source from the icon source path
        /// </summary>
        public Brush IconBrush
        {
            get
            {
                return (Brush)this.GetValue(IconBrushProperty);
            }

            set
            {
                this.SetValue(IconBrushProperty, value);
            }
        }

        /// <summary>
        /// Displayable text for the dock
        /// </summary>
        public string Text
        {
            get
            {
                return (string)this.GetValue(TextProperty);
            }

            set
            {
                this.SetValue(TextProperty, value);
            }
        }

        /// <summary>
        /// Width of the icon displayed in the dock
        /// </summary>
        public double IconWidth
        {
            get
            {
                return (double)this.GetValue(IconWidthProperty);
            }

            set
            {
                this.SetValue(IconWidthProperty, value);
            }
        }

        /// <summary>
        /// Event callback to handle when the icon width dependency property is changed
        /// </summary>
        /// <param name="o">Dependency object the property is associated with</param>
        /// <param name="args">Property changed args</param>
        private static void IconWidthChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            PGroupBox instance = o as PGroupBox;

            // PGroupBox has no height property, so only the width falls back to 16 when set to
            // zero.
            if (instance != null && instance.IconWidth == 0)
            {
                instance.IconWidth = DefaultIconDimension;
            }
        }
    }
}
namespace Seldelio.ZENDAVIK.WPF.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Control to handle a pair of icon and text
    /// </summary>
    public class PIconTextPair : ContentControl
    {
        /// <summary>
        /// Loaded once per type and shared by every PIconTextPair. This control has no size
        /// properties, so the icon size comes from its template.
        /// </summary>
        private static ResourceDictionary customIcons = new ResourceDictionary()
        {
            Source = new Uri("pack://application:,,,/libvsgcontrols;component/Icons/CustomIcons.xaml", UriKind.RelativeOrAbsolute),
        };

        /***********************
        * Dependency Properties
        * *********************/

        public static readonly DependencyProperty IconSourceProperty =
            DependencyProperty.Register("IconSource", typeof(string), typeof(PIconTextPair), new PropertyMetadata(string.Empty, IconSourceChanged));

        public static readonly DependencyProperty IconBrushProperty =
            DependencyProperty.Register("IconBrush", typeof(Brush), typeof(PIconTextPair));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(PIconTextPair));

        /// <summary>
        /// Source of the Docked Applet Icon
        /// </summary>
        public string IconSource
        {
            get
            {
                return (string)this.GetValue(IconSourceProperty);
            }

            set
            {
                this.SetValue(IconSourceProperty, value);
            }
        }

        /// <summary>
        /// Event to handle when the icon path is updated
        /// </summary>
        /// <param name="o"></param>
        /// <param name="args"></param>
        private static void IconSourceChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            // IconBrush stays null until IconSource is first set, because the default empty string
            // never triggers this callback.
            PIconTextPair instance = o as PIconTextPair;

            if (instance != null)
            {
                instance.IconBrush = new VisualBrush()
                {
                    Visual = (Canvas)customIcons[instance.IconSource],
                };
            }
        }

        /// <summary>
        /// Icon source from the icon source path
        /// </summary>
        public Brush IconBrush
        {
            get
            {
                return (Brush)this.GetValue(IconBrushProperty);
            }

            set
            {
                this.SetValue(IconBrushProperty, value);
            }
        }

        /// <summary>
        /// Displayable text for the dock
        /// </summary>
        public string Text
        {
            get
            {
                return (string)this.GetValue(TextProperty);
            }

            set
            {
                this.SetValue(TextProperty, value);
            }
        }
    }
}
