using System;
using System.Windows.Data;

namespace Calleria.UI.Converters
{
    /// <summary>
    /// Maps an int to a checked state. It is true when the value equals the ConverterParameter
    /// string parsed as an int, e.g. value 2 with parameter "2".
    /// </summary>
    public class IntEqualConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Check if the bound value is an integer
            if (value is int intValue)
            {
                // Convert the parameter to an integer
                if (parameter is string paramString && int.TryParse(paramString, out int paramValue))
                {
                    return intValue == paramValue;
                }
            }
            // If conversion is not possible, return false
            return false;
        }

        /// <summary>
        /// Unchecking writes nothing back, so only the option that becomes checked updates the
        /// source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // If the value is true and parameter is a valid integer string, return the parameter value
            if (value is bool isChecked && isChecked)
            {
                if (parameter is string paramString && int.TryParse(paramString, out int paramValue))
                {
                    return paramValue;
                }
            }
            // If the value is false or parameter is invalid, return DoNothing
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
