/*
 * Shows a modal message dialog whose XAML binds to the window's own properties. The static Show
 * method builds a window and sets the message, icon, buttons and text size. It picks a severity
 * colour from the icon, then blocks in ShowDialog. Each property setter turns an enum into what
 * the XAML binds to, such as an icon brush, button visibilities or a colour brush, and raises
 * PropertyChanged by name. Buttons bound to ButtonCommand pass a string that GenericButtonHandler
 * maps to a DialogResult before closing, and Show returns that stored result once ShowDialog
 * returns.
 */
using Seldelio.ZENDAVIK.WPF.Controls.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Seldelio.ZENDAVIK.WPF.Controls
{
    /// <summary>
    /// Message Box Replacement, that looks like the SeldelioView
    /// </summary>
    public partial class PMsgBox : SeldelioWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Selects which buttons MessageButtons makes visible; Yes alone shows a single Yes button.
        /// </summary>
        public enum Buttons
        {
            Yes,
            YesNo,
            YesNoCancel,
            OK,
            OKCancel
        }

        /// <summary>
        /// Other is the result whenever the window closes without a recognised button parameter,
        /// because the constructor starts result at Other.
        /// </summary>
        public enum DialogResult
        {
            OK,
            Cancel,
            Yes,
            No,
            Other
        }

        /// <summary>
        /// Only Question, Information, Stop and Warning get a canvas and a severity; FunctionError
        /// and Truck leave IconBrush and BlockColour unset.
        /// </summary>
        public enum Icon
        {
            Question,
            Information,
            Stop,
            Warning,
            FunctionError,
            Truck
        }
        public enum SeverityType { Green, Amber, Red }
        /// <summary>
        /// FontSize maps these to point sizes 8, 10, 12 and 14.
        /// </summary>
        public enum TextSize { VerySmall, Small, Normal, Large }

        private Buttons buttons;
        private string message;
        private string messageTitle;
        /// <summary>
        /// Holds the answer Show returns; it is overwritten only by GenericButtonHandler.
        /// </summary>
        private DialogResult result;
        private Icon icon;
        private SeverityType severity;
        /// <summary>
        /// Show writes this field directly, so no change notification is raised; FontSize reads it.
        /// </summary>
        private TextSize textSize;
        private ICommand buttonCommand;
        
        public string Message { get { return message; } set { message = value; this.OnPropertyChanged("Message"); } }
        /// <summary>
        /// Show assigns the window Title, not this property, so MessageTitle stays null unless a
        /// caller sets it.
        /// </summary>
        public string MessageTitle { get { return messageTitle; } set { messageTitle = value; this.OnPropertyChanged("MessageTitle"); } }
        public Icon MessageIcon
        {
            get { return icon; }
            set
            {
                icon = value;
                // Each canvas is looked up in this window's Resources, which are loaded by
                // InitializeComponent in the constructor. A missing key gives a null Visual, and
                // an entry that is not a Canvas throws on the cast.
                switch (icon)
                {
                    case Icon.Information:
                        this.IconBrush = new VisualBrush() { Visual = (Canvas)Resources["mui_information_outline"] };
                        break;
                    case Icon.Stop:
                        this.IconBrush = new VisualBrush() { Visual = (Canvas)Resources["appbar_stop"] };
                        break;
                    case Icon.Warning:
                        this.IconBrush = new VisualBrush() { Visual = (Canvas)Resources["appbar_warning"] };
                        break;
                    case Icon.Question:
                        this.IconBrush = new VisualBrush() { Visual = (Canvas)Resources["appbar_question"] };
                        break;
                }
                // IconBrush has no notification of its own, so it is raised here; for an icon with
                // no case, IconBrush keeps its previous value.
                this.OnPropertyChanged("IconBrush");
            }
        }

        public Buttons MessageButtons
        {
            get { return buttons; }
            set
            {
                buttons = value;
                // The switch only turns buttons on and never collapses any, so the constructor's
                // Collapsed defaults hide the rest. For example, YesNo makes Yes and No visible
                // and leaves OK and Cancel collapsed, while a second assignment leaves earlier
                // buttons visible.
                switch (buttons)
                {
                    case Buttons.OKCancel:
                        OkayButtonVisibility = Visibility.Visible;
                        CancelButtonVisibility = Visibility.Visible;
                        break;
                    case Buttons.OK:
                        OkayButtonVisibility = Visibility.Visible;
                        break;
                    case Buttons.Yes:
                        // Add Yes Button
                        YesButtonVisibility = Visibility.Visible;
                        break;
                    case Buttons.YesNo:
                        // Add Yes & No buttons
                        YesButtonVisibility = Visibility.Visible;
                        NoButtonVisibility = Visibility.Visible;
                        break;
                    case Buttons.YesNoCancel:
                        YesButtonVisibility = Visibility.Visible;
                        NoButtonVisibility = Visibility.Visible;
                        CancelButtonVisibility = Visibility.Visible;
                        break;
                    default:
                        break;
                }
                // Notify UI
                OnPropertyChanged("CloseButtonVisibility");
                // All five are raised whatever the choice, since the visibility properties are
                // plain auto-properties that notify nothing themselves.
                OnPropertyChanged("CancelButtonVisibility");
                OnPropertyChanged("OkayButtonVisibility");
                OnPropertyChanged("YesButtonVisibility");
                OnPropertyChanged("NoButtonVisibility");
            }
        }

        public SeverityType Severity
        {
            get
            {
                return severity;
            }
            // Application.Current is null before an Application exists (AppWrapper's command-line
            // errors); BlockColour then stays null, as it does when a key is missing or is not a
            // SolidColorBrush.
            set
            {
                severity = value;
                // Each colour is looked up application-wide by a ComponentResourceKey that has
                // only ResourceId set.
                switch (severity)
                {
                    case SeverityType.Green:
                        this.BlockColour = Application.Current?.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioGreenOkay" }) as SolidColorBrush;
                        break;
                    case SeverityType.Amber:
                        this.BlockColour = Application.Current?.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioYellowCaution" }) as SolidColorBrush;
                        break;
                    case SeverityType.Red:
                        this.BlockColour = Application.Current?.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioRedAlert" }) as SolidColorBrush;
                        break;
                }
                this.OnPropertyChanged("BlockColour");
            }
        }

        /// <summary>
        /// These properties carry no change notification. The setters of MessageIcon,
        /// MessageButtons and Severity raise it by name after assigning them. CloseButtonVisibility
        /// is only ever set to Collapsed, in the constructor.
        /// </summary>
        public Visibility CloseButtonVisibility { get; set; }
        public Visibility CancelButtonVisibility { get; set; }
        public Visibility OkayButtonVisibility { get; set; }
        public Visibility YesButtonVisibility { get; set; }
        public Visibility NoButtonVisibility { get; set; }
        public VisualBrush IconBrush { get; set; }
        public SolidColorBrush BlockColour { get; set; }

        /// <summary>
        /// Gets the font size in to support the text sized above
        /// </summary>
        public double FontSize
        {
            get
            {
                // There is no notification for FontSize, so bindings see textSize as Show left it.
                // The default branch is reached only by a value outside the four members and falls
                // back to 8.
                switch (textSize)
                {
                    case TextSize.VerySmall:
                        return 8;
                    case TextSize.Small:
                        return 10;
                    case TextSize.Normal:
                        return 12;
                    case TextSize.Large:
                        return 14;
                    default:
                        return 8;
                }
            }
        }

        public PMsgBox()
        {
            this.CanMinimise = false;
            this.CanMaximise = false;
            this.CanResize = false;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            this.CloseButtonVisibility = Visibility.Collapsed;
            this.CancelButtonVisibility = Visibility.Collapsed;
            this.OkayButtonVisibility = Visibility.Collapsed;
            this.YesButtonVisibility = Visibility.Collapsed;
            this.NoButtonVisibility = Visibility.Collapsed;
            result = DialogResult.Other;
            // The DataContext is the window itself, set before InitializeComponent, so the XAML
            // bindings resolve against these properties.
            this.DataContext = this;
            InitializeComponent();
        }

        public static DialogResult Show(string message, string title, Icon icons, Buttons buttons)
        {
            // Defaults the text size to Normal, which is 12 points.
            return Show(message, title, icons, buttons, TextSize.Normal);
        }
        public static DialogResult Show(string message, string title, Icon icons, Buttons buttons, TextSize textSize)
        {
            PMsgBox msgBox = new PMsgBox();
            msgBox.Message = message;
            msgBox.Title = title;
            // The MessageIcon and MessageButtons setters run here, after the constructor has
            // loaded the resources the icon lookup needs.
            msgBox.MessageIcon = icons;
            msgBox.MessageButtons = buttons;
            msgBox.textSize = textSize;
            
            // Severity follows the icon: Information and Question give green, Stop gives red and
            // Warning gives amber. FunctionError and Truck skip the setter, so BlockColour stays
            // null.
            switch (icons)
            {
                case Icon.Information:
                    msgBox.Severity = SeverityType.Green;
                    break;
                case Icon.Question:
                    msgBox.Severity = SeverityType.Green;
                    break;
                case Icon.Stop:
                    msgBox.Severity = SeverityType.Red;
                    break;
                case Icon.Warning:
                    msgBox.Severity = SeverityType.Amber;
                    break;
                default:
                    break;
            }
            // Blocks until the window closes, normally through GenericButtonHandler, which has
            // already stored result by then.
            msgBox.ShowDialog();
            return msgBox.result;
        }

        public ICommand ButtonCommand
        {
            get
            {
                if (buttonCommand == null)
                {
                    // The command is created on the first read and reused afterwards; its
                    // predicate always returns true, so it never disables the buttons.
                    buttonCommand = new RelayCommand(param => this.GenericButtonHandler(param), param => true);
                }
                return buttonCommand;
            }
        }


        private void GenericButtonHandler(object param)
        {
            // The parameter must be one of the strings Okay, Cancel, Yes or No; anything else,
            // including null or a non-string, gives Other. Close runs after result is stored, so
            // Show reads the chosen answer.
            switch (param as string)
            {
                case "Okay":
                    result = DialogResult.OK;
                    break;
                case "Cancel":
                    result = DialogResult.Cancel;
                    break;
                case "Yes":
                    result = DialogResult.Yes;
                    break;
                case "No":
                    result = DialogResult.No;
                    break;
                default:
                    result = DialogResult.Other;
                    break;
            }
            this.Close();
        }


        #region INotify

        public event PropertyChangedEventHandler PropertyChanged;



        /// <summary>
        /// Assigns the value and raises PropertyChanged only when it differs under the default
        /// equality comparer, and returns whether it changed. The property name defaults to the
        /// calling member.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName]String propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// With no argument the caller's member name is used; the setters above pass names
        /// explicitly because they notify properties other than themselves.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]String caller = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller));
        }
        #endregion
    }
}
