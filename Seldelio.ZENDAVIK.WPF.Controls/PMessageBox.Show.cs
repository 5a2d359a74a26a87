/*
 * Shows a modal message box. Each call to Show builds a new fixed-size window through CommonInit,
 * writes the message and any icon or button settings into one shared view model, sets the title,
 * then waits in ShowDialog. The window field is replaced on every call, while the view model and
 * icon dictionary are created once and reused.
 */
using Seldelio.ZENDAVIK.WPF.Controls;
using Seldelio.ZENDAVIK.WPF.Controls.ViewModels;
using System;
using System.Windows;
using System.Windows.Media;

namespace Seldelio.ZENDAVIK.WPF.Controls
{
    public static partial class PMessageBox
    {
        #region Fields

        private static SeldelioWindow baseWindow = new SeldelioWindow();

        private static PMessageBoxContentViewModel contentVM = new PMessageBoxContentViewModel();

        /// <summary>
        /// Icon resources are read once from a pack URI, and Show looks up a Canvas in them by key.
        /// </summary>
        private static ResourceDictionary customIcons = new ResourceDictionary { Source = new Uri(@"pack://application:,,,/libvsgcontrols;component/Icons/CustomIcons.xaml", UriKind.RelativeOrAbsolute) };

        #endregion Fields

        private static void CommonInit() {
            // A new window is needed on each call because a closed WPF window cannot be shown
            // again.
            baseWindow = new SeldelioWindow();
            baseWindow.CanMinimise = false;
            baseWindow.CanMaximise = false;
            baseWindow.CanResize = false;
            baseWindow.Width = 600;
            baseWindow.MinHeight = 300;
            baseWindow.Height = 100;
            baseWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        public static PMessageBox.DialogResult Show(string message, string title, PMessageBox.Buttons buttons, PMessageBox.Icon icon) {
            CommonInit();

            contentVM.Message = message;
            
            baseWindow.Title = title;


            if (icon == Icon.Information) {
                
                // The Canvas is wrapped in a VisualBrush so the view model can paint it as a
                // brush.
                contentVM.IconBrush = new VisualBrush { Visual = (System.Windows.Controls.Canvas)customIcons["mui_information_outline"] };
            }
            if (buttons == Buttons.OKCancel) {
                contentVM.CloseButtonVisibility = Visibility.Visible;
                contentVM.OkayButtonVisibility = Visibility.Visible;
            }
            // This blocks until the user closes the window.
            baseWindow.ShowDialog();
            return PMessageBox.DialogResult.Cancel;
        }
    }
}
