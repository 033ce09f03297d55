using System;
using System.Globalization;
using DorvoLio.Utils;
using LORRERA.Services.Responses;
using Xamarin.Forms;

namespace DorvoLio.Converters
{
    /// <summary>
    /// Shows a technician's mobile phone; anything that is not a PrestadorTecnico gives an empty
    /// string.
    /// </summary>
    public class PrestadorPhoneExtractorConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
			// verifica se o objeto passado eh do tipo certo, caso nao seja retorne uma string vazia
			var tecnico = value as PrestadorTecnico;
			if (tecnico == null)
			{
				return "";
			}

			// converte objetos que possam estar nulos para strings vazias
			var ddd = tecnico.NR_DDD_CELULAR != null ? tecnico.NR_DDD_CELULAR.AsPhonePrefix() : string.Empty;
			var numero = tecnico.NR_CELULAR ?? string.Empty;
			// AsPhoneNumber strips non-digits itself, so DDD "11" plus "98765-4321" gives "(11)
			// 98765-4321".
			var telefone = (ddd + numero).AsPhoneNumber();

			return telefone;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
