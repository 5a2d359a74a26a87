using System.Windows.Controls;
using System.Globalization;

namespace Seldelio.ZENDAVIK.WPF.Controls
{
    /// <summary>
    /// Fails for null, empty or non-string values; whitespace-only text passes because only
    /// emptiness is checked.
    /// </summary>
    public class BasicTextInputCheckRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string valueString = value as string;

            if (!string.IsNullOrEmpty(valueString))
            {
                return new ValidationResult(true, null);
            }
            else
            {
                return new ValidationResult(false, "The string cannot be empty");
            }
        }
    }
}
