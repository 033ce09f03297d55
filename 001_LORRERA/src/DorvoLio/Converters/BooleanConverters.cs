/*
 * Value converters that turn a bound value into a bool for visibility-style properties. Each one
 * tests its input with a type pattern, so input of the wrong type is treated like false, null or
 * zero instead of throwing. NegateBooleanConverter is the only one that converts both ways; every
 * other ConvertBack throws NotSupportedException, so those converters work only in one-way
 * bindings.
 */
using System;
using System.Collections;
using System.Globalization;
using Xamarin.Forms;

namespace DorvoLio.Converters
{
    /// <summary>true becomes false and false true, both ways.</summary>
    public class NegateBooleanConverter : IValueConverter
    {
        /// <summary>
        /// A null or non-bool input counts as false, so it converts to true.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    }

    /// <summary>True when a value is set.</summary>
    public class NotNullBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value != null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>True when no value is set.</summary>
    public class NullBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value == null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>True when a list holds at least one item.</summary>
    public class NotEmptyBoolConverter : IValueConverter
    {
        /// <summary>
        /// Only the first element is fetched, so a long sequence is not walked. A string is an
        /// IEnumerable of chars, so "" gives false and "a" gives true.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is IEnumerable items && items.GetEnumerator().MoveNext();

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>True when a count is above zero.</summary>
    public class HasItemsConvert : IValueConverter
    {
        /// <summary>
        /// A boxed long or any other non-int number fails the pattern and gives false.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is int count && count > 0;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>True when a count is zero or missing.</summary>
    public class NotHasItemsConvert : IValueConverter
    {
        /// <summary>
        /// The exact inverse of HasItemsConvert, so null and non-int input give true.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is int count && count > 0);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
