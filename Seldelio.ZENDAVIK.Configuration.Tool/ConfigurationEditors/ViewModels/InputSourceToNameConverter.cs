/*
 * WPF value converter that turns an InputSource value into its display name from
 * IOManagementConfiguration.InputSourceLookup and shows a fixed placeholder for values not in the
 * lookup; it converts one way only.
 */
using System;
using System.Windows.Data;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    public class InputSourceToNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The direct cast throws if the binding supplies null or anything that is not an
            // InputSource.
            var valueCast = (IOManagementConfiguration.InputSource) value;

            if (IOManagementConfiguration.InputSourceLookup.ContainsKey(valueCast))
            {
                return IOManagementConfiguration.InputSourceLookup[valueCast];
            }
            
            return "* Unknown wakeup source *";
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // UnsetValue tells the binding engine there is no value to write back.
            return System.Windows.DependencyProperty.UnsetValue;
        }
    }
}
