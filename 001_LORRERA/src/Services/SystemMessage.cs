/*
 * Message text paired with a display color and an importance flag.
 */
using Xamarin.Forms;

namespace LORRERA.Services {
    public class SystemMessage {
        public bool IsImportant { get; set; }
        public string Message { get; set; }
        public Color Color { get; set; }
    }
}
