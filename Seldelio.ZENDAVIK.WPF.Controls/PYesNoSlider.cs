using System.Windows;
using System.Windows.Controls;

namespace Seldelio.ZENDAVIK.WPF.Controls
{
    /// <summary>
    /// CheckBox whose checked state carries the yes/no value; PositiveColourIndication is a
    /// separate flag defaulting to false.
    /// </summary>
    public class PYesNoSlider : CheckBox
    {
        public static readonly DependencyProperty PositiveColourIndicationProperty =
            DependencyProperty.Register("PositiveColourIndication", typeof(bool), typeof(PYesNoSlider));

        public bool PositiveColourIndication
        {
            get { return (bool)GetValue(PositiveColourIndicationProperty); }
            set { SetValue(PositiveColourIndicationProperty, value); }
        }
    }
}
