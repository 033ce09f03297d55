/*
 * Builds an ImageSource thumbnail for the item at the given URL.
 */
using Xamarin.Forms;

namespace LORRERA.Custom_Elements.Photos {
    public interface IGenerateThumbnail {

        ImageSource GetThumbnail(string URL);
    }
}
