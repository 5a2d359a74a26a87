using System.Windows;

namespace Seldelio.ZENDAVIK.WPF.Controls
{
    /// <summary>
    /// Base window of every Seldelio window. CanMinimise, CanMaximise and CanResize choose the
    /// window's ResizeMode; TrayWidth is the width the caption button tray needs for the buttons
    /// shown.
    /// </summary>
    public class SeldelioWindow : Window
    {
        #region Fields

        /// <summary>
        /// Width of one caption button in the tray.
        /// </summary>
        public const double TrayButtonWidth = 34.0;

        public static readonly DependencyProperty TrayWidthProperty =
            DependencyProperty.Register("TrayWidth", typeof(double), typeof(SeldelioWindow));

        private bool canMinimise = true;
        private bool canMaximise = true;
        private bool canResize = true;

        #endregion

        public SeldelioWindow()
        {
            RecalculateTrayWidth();
        }

        #region Properties

        /// <summary>
        /// Whether the window offers the minimise button.
        /// </summary>
        public bool CanMinimise
        {
            get { return this.canMinimise; }
            set
            {
                this.canMinimise = value;
                UpdateResizeMode();
            }
        }

        /// <summary>
        /// Whether the window offers the maximise button.
        /// </summary>
        public bool CanMaximise
        {
            get { return this.canMaximise; }
            set
            {
                this.canMaximise = value;
                UpdateResizeMode();
            }
        }

        /// <summary>
        /// Whether the window can be resized by its border.
        /// </summary>
        public bool CanResize
        {
            get { return this.canResize; }
            set
            {
                this.canResize = value;
                UpdateResizeMode();
            }
        }

        /// <summary>
        /// Width of the caption button tray, as last worked out by RecalculateTrayWidth.
        /// </summary>
        public double TrayWidth
        {
            get { return (double)GetValue(TrayWidthProperty); }
            set { SetValue(TrayWidthProperty, value); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Works out TrayWidth from the buttons shown: close always, minimise and maximise when
        /// allowed.
        /// </summary>
        public void RecalculateTrayWidth()
        {
            int buttons = 1;

            if (this.canMinimise)
            {
                buttons++;
            }
            if (this.canMaximise)
            {
                buttons++;
            }

            this.TrayWidth = buttons * TrayButtonWidth;
        }

        /// <summary>
        /// The standard frame shows minimise and maximise together only with a resizable border,
        /// so maximising or resizing gives CanResize, minimising alone CanMinimize, and neither
        /// NoResize.
        /// </summary>
        private void UpdateResizeMode()
        {
            if (this.canResize || this.canMaximise)
            {
                this.ResizeMode = ResizeMode.CanResize;
            }
            else if (this.canMinimise)
            {
                this.ResizeMode = ResizeMode.CanMinimize;
            }
            else
            {
                this.ResizeMode = ResizeMode.NoResize;
            }
            RecalculateTrayWidth();
        }

        #endregion
    }
}
