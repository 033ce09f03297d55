/*
 * Builds a one-line street label from a visit's address parts, joining the non-empty ones with a
 * comma and no space.
 */
using System;
using System.Globalization;
using System.Linq;
using DorvoLio.Utils;
using LORRERA.Services.Responses;
using Xamarin.Forms;

namespace DorvoLio.Converters
{
	public class RuaConverter : IValueConverter
	{
		#region IValueConverter implementation

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var visitaPrestador = value as VisitaPrestador;
			if (visitaPrestador == null)
			{
				return "";
			}

            // The first part always holds at least the space, so it is never filtered out; for
            // example, type "Rua", street "A", number "10" and no complement give "Rua A,10".
            return string.Join(",", new[] { visitaPrestador.ENDERECO_VISITA.TIPO_LOGRADOURO + " " + visitaPrestador.ENDERECO_VISITA.LOGRADOURO,
                visitaPrestador.ENDERECO_VISITA.NUMERO ?? "",
                visitaPrestador.ENDERECO_VISITA.COMPLEMENTO}
                .Where(x => !string.IsNullOrEmpty(x)));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
