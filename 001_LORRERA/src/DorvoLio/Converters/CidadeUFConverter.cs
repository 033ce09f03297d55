/*
 * Shows a visit's address as MUNICIPIO/ESTADO, joined by a slash. A null value or one that is not
 * a VisitaPrestador shows an empty string, and conversion is one-way.
 */
using System;
using System.Globalization;
using DorvoLio.Utils;
using Xamarin.Forms;
using LORRERA.Services.Responses;

namespace DorvoLio.Converters
{
	public class CidadeUFConverter : IValueConverter
	{
		#region IValueConverter implementation

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var visitaPrestador = value as VisitaPrestador;
			if (visitaPrestador == null)
			{
				return "";
			}

			// Assumes ENDERECO_VISITA is set; a null city or state prints as nothing beside the
			// slash.
			return visitaPrestador.ENDERECO_VISITA.MUNICIPIO + "/" + visitaPrestador.ENDERECO_VISITA.ESTADO;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            return null;
        }

        #endregion
    }
}
