/*
 * Value converter that turns an empty string into null for the binding target, and a null coming
 * back from the target into an empty string for the source. Any other string passes through
 * unchanged in both directions.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BrabeLia.Scope.ScopeApp.Helpers {
    [ValueConversion(typeof(string), typeof(string))]
    public class EmptyToNullConverter : IValueConverter {
        // convert empty string values to null
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // A non-string value throws InvalidCastException here; null casts fine and becomes
            // null.
            var src = (string)value;

            if (!String.IsNullOrEmpty(src)) {
                return src;
            }

            return null;
        }

        // convert null back to empty string
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            var src = (string)value;

            if (!String.IsNullOrEmpty(src)) {
                return src;
            }

            return String.Empty;
        }
    }
}
