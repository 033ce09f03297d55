/*
 * Formats a date as a list heading in the pt-BR culture and upper-cases it in that same culture.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace DorvoLio.Converters
{
    /// <summary>A date as the lists head it, e.g. "QUI, 05/03".</summary>
    public class DateTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any non-DateTime input gives an empty heading.
            if (!(value is DateTime date)) return string.Empty;
            var ptBR = new CultureInfo("pt-BR");
            // "ddd" gives the pt-BR abbreviated weekday, which ToUpper then capitalises.
            return date.ToString("ddd, dd/MM", ptBR).ToUpper(ptBR);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
