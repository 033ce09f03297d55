/*
 * Turns a checklist response into a visibility flag that is true only when it carries a non-null,
 * non-empty Items sequence. Any other value, including null, gives false.
 */
using System;
using System.Globalization;
using System.Linq;
using DorvoLio.Utils;
using LORRERA.Services;
using Xamarin.Forms;

namespace DorvoLio.Converters
{
	public class HasChecklistConverter : IValueConverter
	{
		#region IValueConverter implementation

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var visitaPrestador = value as ChecklistAgendamentoResponse;
			if (visitaPrestador == null)
			{
				return false;
			}

			// Count() walks the whole sequence when Items is not a collection.
			return visitaPrestador != null && visitaPrestador.Items != null && visitaPrestador.Items.Count() > 0;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}

		#endregion
	}
}
