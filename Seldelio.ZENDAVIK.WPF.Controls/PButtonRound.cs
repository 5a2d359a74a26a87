/*
 * Round button built on PButton that exposes its text, icon and icon visibility as dependency
 * properties for its template to bind to. Setting IconSource uses the name as a key into one
 * shared icon dictionary, wraps the Canvas found there in a VisualBrush and stores it in
 * IconBrush. Setting ShowIcon turns the flag into ShowIconVisibility in the same way, so the
 * template can bind visibility directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Seldelio.ZENDAVIK.WPF.Controls
{
    public class PButtonRound : PButton
    {
        //// Dependency properties
        public string IconSource
        {
            get => (string)GetValue(IconSourceProperty);
            set => SetValue(IconSourceProperty, value);
        }

        /// <summary>
        /// Runs only when IconSource changes, not for its registered default, so IconBrush stays
        /// unset until a name is assigned. Each change builds a new brush, replacing any IconBrush
        /// set directly.
        /// </summary>
        private static void IconSourceChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            PButtonRound iconButton = o as PButtonRound;
            if (null != iconButton)
            {
                // The looked-up resource is cast to Canvas, so an entry used as an icon name must
                // be a Canvas.
                iconButton.IconBrush = new VisualBrush { Visual = (Canvas)customIcons[iconButton.IconSource] };
            }
        }

        public Brush IconBrush
        {
            get => (Brush)GetValue(IconBrushProperty);
            set => SetValue(IconBrushProperty, value);
        }

        /// <summary>
        /// IconFill has no callback, so any effect it has comes only from whatever binds to it.
        /// </summary>
        public Brush IconFill
        {
            get => (Brush)GetValue(IconFillProperty);
            set => SetValue(IconFillProperty, value);
        }

        public string ButtonText
        {
            get => (string)GetValue(ButtonTextProperty);
            set => SetValue(ButtonTextProperty, value);
        }

        public bool ShowIcon
        {
            get => (bool)GetValue(ShowIconProperty);
            set => SetValue(ShowIconProperty, value);
        }

        /// <summary>
        /// True gives Visible and false gives Collapsed, so a hidden icon keeps no layout space;
        /// Hidden is never used.
        /// </summary>
        private static void ShowIconChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            PButtonRound iconButton = o as PButtonRound;
            if (null != iconButton)
            {
                if (iconButton.ShowIcon)
                {
                    iconButton.ShowIconVisibility = Visibility.Visible;
                }
                else
                {
                    iconButton.ShowIconVisibility = Visibility.Collapsed;
                }
            }
        }

        public Visibility ShowIconVisibility
        {
            get => (Visibility)GetValue(ShowIconVisibilityProperty);
            set => SetValue(ShowIconVisibilityProperty, value);
        }

        static PButtonRound()
        {
            // Makes WPF look up the style keyed by PButtonRound in Themes/Generic.xaml, whose
            // template draws ButtonText and the icon, instead of reusing the Button style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(PButtonRound), new FrameworkPropertyMetadata(typeof(PButtonRound)));
        }

        public PButtonRound() : base()
        {
            // False equals ShowIcon's registered default, so ShowIconChanged does not fire here.
            ShowIcon = false;
            // Needed because ShowIconVisibility has no metadata and would otherwise default to
            // Visible, showing the icon while ShowIcon is false.
            ShowIconVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Static, so it is loaded once and shared by every PButtonRound; IconSource names are keys
        /// into it.
        /// </summary>
        private static ResourceDictionary customIcons = new ResourceDictionary { Source = new Uri("pack://application:,,,/libvsgcontrols;component/Icons/CustomIcons.xaml", UriKind.RelativeOrAbsolute) };

        //// Registration Properties
        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register("IconSource", typeof(string), typeof(PButtonRound), new PropertyMetadata(string.Empty, IconSourceChanged));
        public static readonly DependencyProperty IconBrushProperty = DependencyProperty.Register("IconBrush", typeof(Brush), typeof(PButtonRound));
        public static readonly DependencyProperty IconFillProperty = DependencyProperty.Register("IconFill", typeof(Brush), typeof(PButtonRound));
        public static readonly DependencyProperty ButtonTextProperty = DependencyProperty.Register("ButtonText", typeof(string), typeof(PButtonRound));
        public static readonly DependencyProperty ShowIconProperty = DependencyProperty.Register("ShowIcon", typeof(bool), typeof(PButtonRound), new PropertyMetadata(false, ShowIconChanged));
        /// <summary>
        /// It has no callback of its own; only the constructor and ShowIconChanged keep it in step
        /// with ShowIcon.
        /// </summary>
        public static readonly DependencyProperty ShowIconVisibilityProperty = DependencyProperty.Register("ShowIconVisibility", typeof(Visibility), typeof(PButtonRound));
    }
}
