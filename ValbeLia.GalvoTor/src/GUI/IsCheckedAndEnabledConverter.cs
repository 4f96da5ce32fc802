/*
 * Combines two boolean bindings into one. The result is true only when both inputs are true.
 * Converting back is not supported.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;

namespace ValbeLia.GalvoTor.GUI
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class IsCheckedAndEnabledConverter : IMultiValueConverter
    {
        #region IValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The first two values must be boxed booleans. Any other value makes the cast throw.
            // Extra values are ignored.
            bool firstValue = (bool)values[0];
            bool secondValue = (bool)values[1];

            // Returns true only for true/true. For example, true/false gives false, and false/true
            // gives false without using the second value.
            return (firstValue) ? secondValue : false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
