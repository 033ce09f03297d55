/*
 * Shows the reference note of a visit's address as stored, which may be null. A value that is not
 * a VisitaPrestador gives an empty string, and ENDERECO_VISITA must be set.
 */
using System;
using System.Globalization;
using DorvoLio.Utils;
using LORRERA.Services.Responses;
using Xamarin.Forms;

namespace DorvoLio.Converters
{
	public class ReferenciaConverter : IValueConverter
	{
		#region IValueConverter implementation

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var visitaPrestador = value as VisitaPrestador;
			if (visitaPrestador == null)
			{
				return "";
			}

			return visitaPrestador.ENDERECO_VISITA.REFERENCIA;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            return null;
        }

        #endregion
    }
}
