/*
 * A WPF user control that defines three inheritable string attached properties and two events
 * carrying a pie piece name. Each attached property is read and written through its static Get/Set
 * pair, and the private raisers pass a piece name to whatever handlers are attached.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Seldelio.ZENDAVIK.WPF.Controls.PieChart{
    /// <summary>
    /// Interaction logic for PieChartLayout.xaml
    /// </summary>
    public partial class PieChartLayout : UserControl {

        /// <summary>
        /// Both events share this signature, so handlers receive only the name of the piece
        /// involved.
        /// </summary>
        public delegate void MouseOverPiePieceChangedDelegate(String pieceName);
        public event MouseOverPiePieceChangedDelegate PiePieceMouseOver;
        public event MouseOverPiePieceChangedDelegate PiePieceMouseLeave;
        
        /// <summary>
        /// Inherits makes a value set on an ancestor flow down to descendant elements unless they
        /// set their own value; an element with no value set anywhere above it reads the
        /// empty-string default.
        /// </summary>
        public static readonly DependencyProperty PlottedPropertyProperty = DependencyProperty.RegisterAttached(
            "PlottedProperty", typeof(String), typeof(PieChartLayout), new FrameworkPropertyMetadata(string.Empty,
            FrameworkPropertyMetadataOptions.Inherits)
        );
        public static void SetPlottedProperty(UIElement element, String value) {
            element.SetValue(PieChartLayout.PlottedPropertyProperty, value);
        }
        public static String GetPlottedProperty(UIElement element) {
            // The cast succeeds for any value stored through the setter, since the property is
            // registered with type String.
            return (String)element.GetValue(PieChartLayout.PlottedPropertyProperty);
        }
        
        public static readonly DependencyProperty FillColourPropertyProperty = DependencyProperty.RegisterAttached("FillColourProperty" ,typeof(String), typeof(PieChartLayout), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.Inherits));
        public static void SetFillColourProperty(UIElement element, String value) {
            element.SetValue(PieChartLayout.FillColourPropertyProperty, value);
        }
        public static String GetFillColourProperty(UIElement element) {
            return (String)element.GetValue(PieChartLayout.FillColourPropertyProperty);
        }

        public static readonly DependencyProperty PieceNamePropertyProperty = DependencyProperty.RegisterAttached("PieceNameProperty", typeof(String), typeof(PieChartLayout), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.Inherits));
        public static void SetPieceNameProperty(UIElement element, String value) {
            element.SetValue(PieChartLayout.PieceNamePropertyProperty, value);
        }
        public static String GetPieceNameProperty(UIElement element) {
            return (String)element.GetValue(PieChartLayout.PieceNamePropertyProperty);
        }

        public PieChartLayout() {
            InitializeComponent();
        }

        /// <summary>
        /// Checks for subscribers first, because invoking an event with no handlers attached would
        /// throw a NullReferenceException.
        /// </summary>
        private void OnPiePieceMouseOver(String pieceName) {
            if(PiePieceMouseOver != null)
                PiePieceMouseOver(pieceName);
        }

        private void OnPiePieceMouseLeave(String pieceName) {
            if(PiePieceMouseLeave != null)
                PiePieceMouseLeave(pieceName);
        }
    }
}
