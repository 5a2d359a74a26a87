/*
 * One-way WPF converter that turns a WakeupSource into its display name from WakeupSourceLookup,
 * with a placeholder for values missing from the table.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.WakeupSourceConfiguration;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    public class WakeupSourceToNameConverter : IValueConverter
    {
        
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxing needs a WakeupSource value. Any other type throws InvalidCastException, and
            // null throws NullReferenceException.
            var s = (WakeupSource)value;

            if (WakeupSourceLookup.ContainsKey(s))
            {
                return WakeupSourceLookup[s];
            }
            else
            {
                return "* Unknown wakeup source *";
            }
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // UnsetValue tells the binding that no value flows back, so the binding works in one
            // direction only.
            return DependencyProperty.UnsetValue;
        }
    }
}
