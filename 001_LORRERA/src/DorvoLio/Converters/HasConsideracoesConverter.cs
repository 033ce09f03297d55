/*
 * Reports whether a visit has general remarks text, for binding to visibility. A null, empty or
 * whitespace-only DS_CONS_GERAIS, or a value that is not a VisitaPrestador, gives false.
 * ConvertBack returns null, so the binding is one-way.
 */
using System;
using System.Globalization;
using DorvoLio.Utils;
using LORRERA.Services.Responses;
using Xamarin.Forms;

namespace DorvoLio.Converters
{
	public class HasConsideracoesConverter : IValueConverter
	{
		#region IValueConverter implementation

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var visitaPrestador = value as VisitaPrestador;
			if (visitaPrestador == null)
			{
				return false;
			}

			return !string.IsNullOrWhiteSpace(visitaPrestador.DS_CONS_GERAIS);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            return null;
        }

        #endregion
    }
}
