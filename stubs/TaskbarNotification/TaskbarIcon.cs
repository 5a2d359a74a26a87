// Plain stand-in for Hardcodet.Wpf.TaskbarNotification.TaskbarIcon (the WPF notify-icon library),
// with the members the Management Utility (022) calls. It has no notification-area icon: custom
// balloons open in a popup at the bottom right of the work area, where the tray is, and close on
// their timeout or on CloseBalloon.
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// A tray icon that shows custom balloons.
    /// </summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly DependencyProperty ToolTipTextProperty =
            DependencyProperty.Register("ToolTipText", typeof(string), typeof(TaskbarIcon), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty LeftClickCommandProperty =
            DependencyProperty.Register("LeftClickCommand", typeof(ICommand), typeof(TaskbarIcon));

        private Popup balloonPopup;
        private DispatcherTimer balloonCloseTimer;

        /// <summary>
        /// The text shown when the pointer rests on the icon.
        /// </summary>
        public string ToolTipText
        {
            get { return (string)GetValue(ToolTipTextProperty); }
            set { SetValue(ToolTipTextProperty, value); }
        }

        /// <summary>
        /// Runs on a left click of the icon.
        /// </summary>
        public ICommand LeftClickCommand
        {
            get { return (ICommand)GetValue(LeftClickCommandProperty); }
            set { SetValue(LeftClickCommandProperty, value); }
        }

        /// <summary>
        /// Shows balloon in place of any balloon still open. A timeout in milliseconds closes it;
        /// null leaves it open until CloseBalloon.
        /// </summary>
        public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
        {
            CloseBalloon();

            Rect area = SystemParameters.WorkArea;
            balloonPopup = new Popup
            {
                Child = balloon,
                PopupAnimation = animation,
                AllowsTransparency = true,
                StaysOpen = true,
                Placement = PlacementMode.AbsolutePoint,
                HorizontalOffset = area.Right,
                VerticalOffset = area.Bottom
            };
            balloonPopup.IsOpen = true;

            if (timeout.HasValue)
            {
                balloonCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(timeout.Value) };
                balloonCloseTimer.Tick += (s, e) => CloseBalloon();
                balloonCloseTimer.Start();
            }
        }

        /// <summary>
        /// Closes the balloon shown, if any.
        /// </summary>
        public void CloseBalloon()
        {
            if (balloonCloseTimer != null)
            {
                balloonCloseTimer.Stop();
                balloonCloseTimer = null;
            }

            if (balloonPopup != null)
            {
                balloonPopup.IsOpen = false;
                balloonPopup.Child = null;
                balloonPopup = null;
            }
        }

        public void Dispose()
        {
            CloseBalloon();
        }
    }
}
