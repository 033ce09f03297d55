/*
 * Xamarin.Forms binding converters that turn a visit's StatusMobile status, or a numeric visit
 * value, into UI values: a button-enabled flag, badge or text colors, a one-character glyph string
 * and an opacity. Each Convert call is independent and keeps no state. Most converters parse the
 * bound value through ToString, so they accept the enum itself, its name or its numeric text, and
 * fall back to a fixed default when parsing fails. Only the opacity converter reads the
 * ConverterParameter as a VisitaPrestador.
 */
using System;
using System.Globalization;
using LORRERA.API;
using LORRERA.Effects;
using LORRERA.Services.Responses;
using Xamarin.Forms;

namespace LORRERA.Converters
{
    /// <summary>
    /// Decides whether a status action button applies. The ConverterParameter names the button, and
    /// the result is true only when the current status is the one that button moves on from. For
    /// example, parameter "finalizar" with SERVICO_INICIADO gives true, and with A_CAMINHO gives
    /// false.
    /// </summary>
    public class StatusStateMachine : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Uses a type pattern rather than parsing, so the value must be a boxed StatusMobile.
            // A string or int holding the status, a non-string parameter, or an unknown button
            // name all yield false.
            if (value is StatusMobile statusEnum && parameter is string statusButton)
            {
                switch (statusButton)
                {
                    case "a-caminho":
                        return statusEnum == StatusMobile.DISTRIBUIDO;
                    case "iniciar":
                        return statusEnum == StatusMobile.A_CAMINHO;
                    case "espera":
                        return statusEnum == StatusMobile.EM_ESPERA_NO_CLIENTE;
                    case "finalizar":
                        return statusEnum == StatusMobile.SERVICO_INICIADO;
                    default:
                        return false;
                }
            }

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Maps any value whose text parses as an int to a BadgeColor: "3" gives Cyan, while "0", "-2"
    /// or "abc" give Orange.
    /// </summary>
    public class VisitaToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!int.TryParse(value.ToString(), out int status))
            {
                return BadgeColor.Orange;
            }

            return status > 0 ? BadgeColor.Cyan : BadgeColor.Orange;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Same rule as VisitaToColorConverter, but it returns Xamarin.Forms Color values for bindings
    /// that take a Color directly.
    /// </summary>
    public class VisitaToColorXamarinConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!int.TryParse(value.ToString(), out int status))
            {
                return Color.Orange;
            }

            return status > 0 ? Color.Cyan : Color.Orange;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class IdStatusMobileToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Enum.TryParse accepts member names and numeric text, and a number that matches no
            // declared member still parses and lands in the default branch. Unparsable input
            // returns its own fixed glyph, which differs from the default one.
            if (!Enum.TryParse<StatusMobile>(value.ToString(), out var statusEnum))
            {
                return "\uF021";
            }
            
            switch (statusEnum)
            {
                case StatusMobile.A_CAMINHO:
                    return "\uF1B9";
                case StatusMobile.DISTRIBUIDO:
                    return "\uF133";
                case StatusMobile.SERVICO_INICIADO:
                    return "\uF0AD";
                case StatusMobile.SERVICO_FINALIZADO:
                    return "\uF274";
                // Both lost-visit statuses share one glyph.
                case StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE:
                    return "\uF273";
                case StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO:
                    return "\uF273";
                default:
                    return "\uF29C";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Yields 0.5 for the finished, both lost-visit and AGUARDANDO_ATENDIMENTO_AGRUPADO statuses
    /// and 1 otherwise, so those items render dimmed.
    /// </summary>
    public class IdStatusMobileToOpacityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!Enum.TryParse<StatusMobile>(value.ToString(), out var statusEnum))
            {
                return 1f;
            }

            // Override: when the parameter is a VisitaPrestador with attachments registered for
            // this status and its questionnaire for that status is not yet answered, the item
            // stays fully opaque even if the switch would dim it. For example, SERVICO_FINALIZADO
            // with an unanswered questionnaire returns 1 instead of 0.5. A null Anexos skips this
            // check.
            if (parameter is VisitaPrestador visitaPrestador)
            {
                if (visitaPrestador.Anexos != null && visitaPrestador.Anexos.ContainsKey(statusEnum))
                {
                    var anexosUrl = visitaPrestador.Anexos[statusEnum]; 

                    if (!visitaPrestador.QuestionarioRespondido(statusEnum))
                    {
                        return 1f;
                    }
                }
            }

            switch (statusEnum)
            {
                case StatusMobile.A_CAMINHO:
                    return 1f;
                case StatusMobile.DISTRIBUIDO:
                    return 1f;
                case StatusMobile.SERVICO_INICIADO:
                    return 1f;
                case StatusMobile.SERVICO_FINALIZADO:
                    return 0.5f;
                case StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE:
                    return 0.5f;
                case StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO:
                    return 0.5f;
                
                case StatusMobile.AGUARDANDO_ATENDIMENTO_AGRUPADO:
                    return 0.5f;
                default:
                    return 1f;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Text color for a status: green for the under-way and finished statuses, dark red for both
    /// lost-visit outcomes, and black for DISTRIBUIDO, other statuses or unparsable values.
    /// </summary>
    public class IdStatusMobileToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!Enum.TryParse<StatusMobile>(value.ToString(), out var statusEnum))
            {
                return Color.Black;
            }
            
            switch (statusEnum)
            {
                case StatusMobile.A_CAMINHO:
                    return Color.ForestGreen;
                case StatusMobile.DISTRIBUIDO:
                    return Color.Black;
                case StatusMobile.SERVICO_INICIADO:
                    return Color.ForestGreen;
                case StatusMobile.SERVICO_FINALIZADO:
                    return Color.ForestGreen;
                case StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE:
                    return Color.DarkRed;
                case StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO:
                    return Color.DarkRed;
                default:
                    return Color.Black;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Same mapping as IdStatusMobileToColorConverter, under a second class name.
    /// </summary>
    public class StatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!Enum.TryParse<StatusMobile>(value.ToString(), out var statusEnum))
            {
                return Color.Black;
            }

            switch (statusEnum)
            {
                case StatusMobile.A_CAMINHO:
                    return Color.ForestGreen;
                case StatusMobile.DISTRIBUIDO:
                    return Color.Black;
                case StatusMobile.SERVICO_INICIADO:
                    return Color.ForestGreen;
                case StatusMobile.SERVICO_FINALIZADO:
                    return Color.ForestGreen;
                case StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE:
                    return Color.DarkRed;
                case StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO:
                    return Color.DarkRed;
                default:
                    return Color.Black;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
