/*
 * Reports whether a visit's address has a reference note. Whitespace-only notes count as absent,
 * and values that are not a VisitaPrestador give false.
 */
using System;
using System.Globalization;
using DorvoLio.Utils;
using LORRERA.Services.Responses;
using Xamarin.Forms;

namespace DorvoLio.Converters
{
	public class HasReferenciaConverter : IValueConverter
	{
		#region IValueConverter implementation

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var visitaPrestador = value as VisitaPrestador;
			if (visitaPrestador == null)
			{
				return false;
			}

			// ENDERECO_VISITA must be set for any VisitaPrestador passed in.
			return !string.IsNullOrWhiteSpace(visitaPrestador.ENDERECO_VISITA.REFERENCIA);

		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            return null;
        }

        #endregion
    }
}
