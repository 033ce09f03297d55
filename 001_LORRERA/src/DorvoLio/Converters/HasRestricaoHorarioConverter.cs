/*
 * Reports whether a visit carries a time-restriction text. It gives false for a null, empty or
 * whitespace-only DS_RESTRICAO_HORARIO and for values that are not a VisitaPrestador; the binding
 * is one-way.
 */
using System;
using System.Globalization;
using DorvoLio.Utils;
using LORRERA.Services.Responses;
using Xamarin.Forms;

namespace DorvoLio.Converters
{
	public class HasRestricaoHorarioConverter : IValueConverter
	{
		#region IValueConverter implementation

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var visitaPrestador = value as VisitaPrestador;
			if (visitaPrestador == null)
			{
				return false;
			}

			return !string.IsNullOrWhiteSpace(visitaPrestador.DS_RESTRICAO_HORARIO);

		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            return null;
        }

        #endregion
    }
}
