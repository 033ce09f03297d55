/*
 * Flags a visit as editable only when its Date is today; anything that is not a VisitaPrestador
 * gives false.
 */
using System;
using System.Globalization;
using LORRERA.Services.Responses;
using Xamarin.Forms;

namespace DorvoLio.Converters
{
	public class IsVisitaEditableTodayConverter : IValueConverter
	{
		#region IValueConverter implementation

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var visitaPrestador = value as VisitaPrestador;
			if (visitaPrestador == null)
			{
				return false;
			}

			// Equality compares the full DateTime, so a Date with any time of day past midnight
			// never equals Today.
			return visitaPrestador.Date == DateTime.Today;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            return null;
        }

        #endregion
    }
}
