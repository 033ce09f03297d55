/*
 * Resizes raw image bytes to the given width and height and returns bytes.
 */
namespace LORRERA.Services {
    public interface IImageService {
        byte[] ResizeImage(byte[] imageData, float width, float height);
    }
}
