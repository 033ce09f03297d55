using System;
using System.Globalization;
using Xamarin.Forms;

namespace LORRERA.Converters
{
    /// <summary>A visit that was fitted in (FL_ENCAIXE) gets a highlighted background.</summary>
    public class EncaixeToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool encaixe && encaixe ? Color.FromHex("#FFF4D6") : Color.Transparent;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>The colour of a count badge: red while something is pending.</summary>
    public class BadgeColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is int count && count > 0 ? Color.Red : Color.Transparent;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>The text of a count badge: the count, or nothing when it is zero.</summary>
    public class BadgeTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is int count && count > 0 ? count.ToString(culture) : string.Empty;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}

namespace LORRERA
{
    /// <summary>true is black, false is gray.</summary>
    public class BooleanToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool b && b ? Color.Black : Color.Gray;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>A Button subclass the app-level styles target.</summary>
    public class ExtendedButton : Button
    {
    }
}

namespace LORRERA.CustomElements
{
    /// <summary>
    /// "Última atualização" of the visit in progress: the time its status last changed on this
    /// device (Settings.AlteracaoStatus); empty for any other visit.
    /// </summary>
    public class LastUpdateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var visita = value as Services.Responses.VisitaPrestador;
            if (visita == null || visita.ID_CHAMADO != Settings.ChamadoEmAndamento || Settings.AlteracaoStatus == long.MinValue)
                return string.Empty;
            return "Última atualização: " + DateTime.FromBinary(Settings.AlteracaoStatus).ToLocalTime().ToString("dd/MM/yyyy HH:mm", new CultureInfo("pt-BR"));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
