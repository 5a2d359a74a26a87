using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Seldelio.ZENDAVIK.WPF.Controls
{
    /// <summary>
    /// TabItem whose header shows HeaderText and TabIcon through the default style registered for
    /// this type.
    /// </summary>
    public class PTabItem : TabItem
    {
        public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.Register("HeaderText", typeof(string), typeof(PTabItem));
        public static readonly DependencyProperty TabIconProperty = DependencyProperty.Register("TabIcon", typeof(VisualBrush), typeof(PTabItem));
        public static readonly DependencyProperty HeaderImageWidthProperty = DependencyProperty.Register("HeaderImageWidth", typeof(double), typeof(PTabItem));
        public static readonly DependencyProperty HeaderImageHeightProperty = DependencyProperty.Register("HeaderImageHeight", typeof(double), typeof(PTabItem));

        private Canvas image;


        static PTabItem()
        {
            // Makes WPF look up a style keyed by PTabItem instead of reusing the TabItem style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(PTabItem), new FrameworkPropertyMetadata(typeof(PTabItem)));
        }

        public PTabItem()
        {
            // Set as local values, so they outrank any Style setter for these properties; only
            // bindings or direct assignment change them.
            HeaderImageHeight = 16;
            HeaderImageWidth = 16;
        }

        public string HeaderText
        {
            get { return (string) GetValue(HeaderTextProperty); }
            set { SetValue(HeaderTextProperty, value); }
        }

        public VisualBrush TabIcon
        {
            get { return (VisualBrush) GetValue(TabIconProperty); }
            set { SetValue(TabIconProperty, value); }
        }

        public double HeaderImageWidth
        {
            get { return (double) GetValue(HeaderImageWidthProperty); }
            set { SetValue(HeaderImageWidthProperty, value); }
        }

        public double HeaderImageHeight
        {
            get { return (double) GetValue(HeaderImageHeightProperty); }
            set { SetValue(HeaderImageHeightProperty, value); }
        }

        /// <summary>
        /// Setting Image replaces TabIcon with a new brush over the canvas; setting TabIcon
        /// directly leaves Image unchanged.
        /// </summary>
        public Canvas Image
        {
            get { return this.image; }
            set
            {
                this.image = value;
                this.TabIcon = new VisualBrush() { Visual = this.image };
            }
        }
    }
}
