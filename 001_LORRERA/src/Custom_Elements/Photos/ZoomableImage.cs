using FFImageLoading.Forms;

namespace LORRERA.Custom_Elements.Photos
{
    /// <summary>The scheduling photo shown full size in PhotosSchedulePopup.</summary>
    public class ZoomableImage : CachedImage
    {
    }
}
