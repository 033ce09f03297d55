/*
 * Decodes picture bytes with SkiaSharp, shrinks them with Images.Fit from Resizer.cs, and
 * re-encodes them.
 */
using LORRERA.Services;
using SkiaSharp;

[assembly: Xamarin.Forms.Dependency(typeof(LORRERA.Droid.Services.ImageService))]

namespace LORRERA.Droid.Services
{
    /// <summary>Returns the picture shrunk to fit width x height, as a JPEG.</summary>
    public class ImageService : IImageService
    {
        public byte[] ResizeImage(byte[] imageData, float width, float height)
        {
            using (var bitmap = SKBitmap.Decode(imageData))
            {
                // Bytes SkiaSharp cannot decode come back unchanged, not as a JPEG.
                if (bitmap == null) return imageData;
                // Fit still copies a picture that already fits, so a small PNG also comes back as
                // a JPEG.
                using (var fitted = Images.Fit(bitmap, width, height))
                using (var data = fitted.Encode(SKEncodedImageFormat.Jpeg, 90))
                    return data.ToArray();
            }
        }
    }
}
