/*
 * Maps a task's integer status onto StatusTaskEnum for bindings, and casts it back.
 */
using System;
using System.Globalization;
using LORRERA.CustomElements.Tasks;
using Xamarin.Forms;

namespace DorvoLio.Converters
{
    /// <summary>A task's ID_TAREFA_STATUS as its StatusTaskEnum.</summary>
    public class ToStatusTaskConverter : IValueConverter
    {
        /// <summary>
        /// Unknown numbers and non-int input fall back to Pending instead of throwing.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is int status && Enum.IsDefined(typeof(StatusTaskEnum), status) ? (StatusTaskEnum)status : StatusTaskEnum.Pending;

        /// <summary>
        /// Expects a boxed StatusTaskEnum; the unboxing cast throws on null or on any other type.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => (int)(StatusTaskEnum)value;
    }
}
