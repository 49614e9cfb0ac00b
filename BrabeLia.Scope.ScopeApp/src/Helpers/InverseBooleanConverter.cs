/*
 * Value converter that negates a bool in both directions, so a binding can use the opposite of a
 * flag.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BrabeLia.Scope.ScopeApp.Helpers {
    [ValueConversion(typeof(bool), typeof(bool))]
    public class InverseBooleanConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Only bool target types are accepted; a null or non-bool value fails on the unboxing
            // cast.
            if (targetType != typeof(bool))
                throw new InvalidOperationException("The target must be a boolean");
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            if (targetType != typeof(bool))
                throw new InvalidOperationException("The target must be a boolean");
            return !(bool)value;
        }
    }
}
