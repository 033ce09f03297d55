/*
 * Maps a task status to its display color and back. Convert accepts a StatusTaskEnum, an int code
 * or a status name, each mapped to purple for pending, black for canceled and green for completed;
 * any other value falls through to purple. ConvertBack matches the color's hex text against the
 * same three literals.
 */
using System;
using System.Globalization;
using LORRERA.CustomElements.Tasks;
using Xamarin.Forms;

namespace DorvoLio.Converters
{
    public class StatusTaskToColorConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is StatusTaskEnum)
            {
                switch ((StatusTaskEnum)value)
                {
                    case StatusTaskEnum.Pending:
                        return Color.FromHex("#7f06b8"); // "Roxo",
                    case StatusTaskEnum.Canceled:
                        return Color.FromHex("#000000"); // "Preto",
                    case StatusTaskEnum.Completed:
                        return Color.FromHex("#02c090"); //"Verde"
                }
            }

            // Int codes are 1 for pending, 2 for completed and 3 for canceled; other numbers use
            // the default.
            if (value is int)
            {
                switch ((int)value)
                {
                    case 1:
                        return Color.FromHex("#7f06b8"); // "Roxo",
                    case 3:
                        return Color.FromHex("#000000"); // "Preto",
                    case 2:
                        return Color.FromHex("#02c090"); //"Verde"
                }
            }

            if (value is string)
            {
                // ToLower makes the name match case-insensitive, so "Completed" and "COMPLETED"
                // both give green.
                switch (((string)value).ToLower())
                {
                    case "pending":
                        return Color.FromHex("#7f06b8"); // "Roxo",
                    case "canceled":
                        return Color.FromHex("#000000"); // "Preto",
                    case "completed":
                        return Color.FromHex("#02c090"); //"Verde"
                }
            }

            // Reached by null, unknown enum values, other numbers or names, and any other type.
            return Color.FromHex("#7f06b8"); //"Roxo";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Color)
            {
                var v = (Color)value;

                // Any color whose hex text is not one of these, and any value that is not a Color,
                // comes back as Pending.
                switch (v.ToHex())
                {
                    case "#7f06b8":
                        return StatusTaskEnum.Pending;
                    case "#000000":
                        return StatusTaskEnum.Canceled;
                    case "#02c090":
                        return StatusTaskEnum.Completed;
                }
            }
            return StatusTaskEnum.Pending;
        }

        #endregion
    }
}
