/*
 * Two WPF binding converters for double values: one scales by a factor passed as a
 * ConverterParameter string, the other formats to and parses from engineering notation through
 * EngineeringNotation. Both cast the incoming value straight to double, so any other boxed type
 * throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using BrabeLia.Scope.Common;

namespace BrabeLia.Scope.ScopeApp.Helpers
{
    [ValueConversion(typeof(double), typeof(double))]
    public class ScaleConverter : IValueConverter
    {
        /// <summary>
        /// Multiplier stays 1 when no string parameter is given; for parameter "2.5", a value of 4
        /// becomes 10, and ConvertBack divides 10 by 2.5 to restore 4.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double from = (double) value;
            double multiplier = 1;
            if (parameter is string)
            {
                double.TryParse((string) parameter, out multiplier);
            }
            return from*multiplier;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double to = (double) value;
            double multiplier = 1;
            if (parameter is string)
            {
                double.TryParse((string) parameter, out multiplier);
            }
            return to/multiplier;
        }
    }

    [ValueConversion (typeof(double), typeof(string))]
    public class EngineeringNotationConverter : IValueConverter 
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double from = (double) value;
            // Three digits apply unless the parameter string supplies another count.
            int numberOfDigits = 3;
            if (parameter is string)
            {
                int.TryParse((string) parameter, out numberOfDigits);
            }
            return EngineeringNotation.ToString(from, numberOfDigits);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string to = value as string;
            double val;
            // Returning DependencyProperty.UnsetValue on a failed parse makes the binding leave
            // the source value unchanged.
            return EngineeringNotation.TryParse(to, out val) ? val : DependencyProperty.UnsetValue;
        }
    }

}
