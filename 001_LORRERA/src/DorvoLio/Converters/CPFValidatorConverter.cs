using System;
using System.Globalization;
using Xamarin.Forms;

namespace DorvoLio.Converters
{
    /// <summary>
    /// The error text under the CPF entry: empty while the CPF is valid (a bool flag, or the CPF
    /// itself, which must have the punctuated shape and right check digits), else "CPF inválido".
    /// </summary>
    public class CPFValidatorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var valid = value is string cpf ? Utils.Utils.IsValidCPF(cpf) && Utils.Utils.IsCPF(cpf) : value is bool b && b;
            return valid ? string.Empty : "CPF inválido";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
