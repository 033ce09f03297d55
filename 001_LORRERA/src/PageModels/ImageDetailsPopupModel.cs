/*
 * Holds the image for the image details popup and raises change notifications so the view updates.
 */
using ReactiveUI;
using Xamarin.Forms;

namespace LORRERA.PageModels
{
    public class ImageDetailsPopupModel : LORRERAPageModel
    {
        ImageSource _photo;
        public ImageSource Photo
        {
            get => _photo;
            set => this.RaiseAndSetIfChanged(ref _photo, value);
        }
        
    }
}
