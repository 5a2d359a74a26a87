using System;
using System.Globalization;
using System.Windows.Controls;

namespace Seldelio.ZENDAVIK.WPF.Controls
{
    /// <summary>
    /// Same checks as ValueRangeRule, but "*", null and empty text pass so the field can be
    /// cleared.
    /// </summary>
    public class ValueRangeRuleNullable : ValidationRule
    {
        public enum ErrorDisplayMode
        {
            Hex = 0,
            Decimal
        }

        private long min = 0;
        private long max = 0;

        public ValueRangeRuleNullable()
        {
        }

        public long Min
        {
            get { return this.min; }
            set { this.min = value; }
        }

        public long Max
        {
            get { return this.max; }
            set { this.max = value; }
        }


        /// <summary>
        /// Defaults to Hex, the zero value, so range errors show hex unless Decimal is chosen.
        /// </summary>
        private ErrorDisplayMode errorDisplayMode;

        public ErrorDisplayMode DisplayModeError
        {
            get { return this.errorDisplayMode; }
            set { this.errorDisplayMode = value; }
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string valueString = value as string;
            bool isValid = false;
            long valueLong = 0;


            // Checked before parsing, so null never reaches Contains. A value that is not a string
            // also becomes null here and passes.
            if ((valueString == "*") || (string.IsNullOrEmpty(valueString)))
            {
                // * is allow as a supress/clear token
                return new ValidationResult(true, null);
            }


            // Convert hex value to decimal value
            if (valueString.Contains("0x"))
            {
                try
                {
                    // Every "0x" is stripped before parsing base 16: "0x1F" gives 31, and sixteen
                    // digits with the top bit set come out negative.
                    valueLong = (long)Convert.ToInt64(valueString.Replace(("0x"), string.Empty), 16);
                    isValid = true;
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    // Parses with the current thread culture rather than cultureInfo; format or
                    // overflow errors leave isValid false.
                    valueLong = (long)Convert.ToInt64(valueString);
                    isValid = true;
                }
                catch
                {
                }
            }


            // Check whether it is valid number
            if (isValid)
            {
                // Check the value range
                if (valueLong >= this.min && valueLong <= this.max)
                {
                    return new ValidationResult(true, null);
                }
                else
                {
                    // Hex range
                    switch (this.errorDisplayMode)
                    {
                        case ErrorDisplayMode.Hex:
                            return new ValidationResult(false, "Enter a value in the range 0x" + this.min.ToString("X") + " - 0x" + max.ToString("X"));

                        case ErrorDisplayMode.Decimal:
                            return new ValidationResult(false, "Enter a value in the range " + this.min.ToString() + " - " + max.ToString());
                    }
                }

                // Reached only when errorDisplayMode holds a value outside the enum.
                return new ValidationResult(false, "The validation rule processing failed!");
            }
            else
            {
                return new ValidationResult(false, "You must enter a numeric value. The string " + valueString + " is not numeric!");
            }
        }
    }
}
