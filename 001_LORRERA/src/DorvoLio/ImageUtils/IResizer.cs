/*
 * Resizes an image file to fit within maxWidth by maxHeight.
 */
namespace DorvoLio.ImageUtils {
    public interface IResizer {
        void ResizeImageToFit(string sourceImage, int maxWidth, int maxHeight);
    }
}
