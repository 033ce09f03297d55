/*
 * Builds a short visit label from its central date and period description. It yields an empty
 * string when the value is not a VisitaPrestador or has no date, and it cannot convert back.
 */
using System;
using System.Globalization;
using LORRERA.Services;
using LORRERA.Services.Responses;
using Xamarin.Forms;

namespace DorvoLio.Converters
{
	public class ExtractDateAndPeriodConverter : IValueConverter
	{
		#region IValueConverter implementation

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			//format:> "{date as dd/MM} - {period}"
			var visitaPrestador = value as VisitaPrestador;
			if (visitaPrestador == null)
			{
				return "";
			}

			if (!visitaPrestador.DATA_CENTRAL_VISITA.HasValue)
			{
				return "";
			}

			var date = visitaPrestador.DATA_CENTRAL_VISITA.Value;

			// The year is dropped; the '/' in the format is the current culture's date separator,
			// not the culture argument's.
			return $"{date:dd/MM} - {visitaPrestador.VISITA_PERIODO.DESCRICAO}";
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            return null;
        }

        #endregion
    }
}
