/*
 * Saves image bytes to the gallery under the given filename.
 */
namespace LORRERA.Services {
    public interface IMediaService {
        void SaveImageInGallery(byte[] imageByte, string filename);
    }
}
