using System;
using System.Windows.Data;

namespace Calleria.UI.Converters
{
    /// <summary>
    /// Negates in both directions. A non-bool value, including null, gives false in either
    /// direction, not true.
    /// </summary>
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Check if the value is a boolean
            if (value is bool boolValue)
            {
                // Return the inverse of the boolean value
                return !boolValue;
            }
            // If conversion is not possible, return false
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Check if the value is a boolean
            if (value is bool boolValue)
            {
                // Return the inverse of the boolean value
                return !boolValue;
            }
            // If conversion is not possible, return false
            return false;
        }
    }
}
