/*
 * Shows the selected technician's name, or the prompt "SELECIONAR TÉCNICO" when no
 * PrestadorTecnico is bound. ConvertBack returns null, so the binding is one-way.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using LORRERA.Services.Responses;

namespace DorvoLio.Converters
{
    public class NameOrDefaultConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            PrestadorTecnico tecnico = value as PrestadorTecnico;

            if (tecnico == null)
            {
                return "SELECIONAR TÉCNICO";
            }
            else
            {
                // The name is returned as stored, so a technician with a null name shows nothing
                // rather than the prompt.
                return tecnico.NM_PRESTADOR_TECNICO;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
