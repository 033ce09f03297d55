using System;
using System.IO;
using DorvoLio.ImageUtils;
using SkiaSharp;

[assembly: Xamarin.Forms.Dependency(typeof(LORRERA.Droid.Services.Resizer))]

namespace LORRERA.Droid.Services
{
    /// <summary>Shrinks a picture file in place to fit maxWidth x maxHeight (kept as is when it already fits).</summary>
    public class Resizer : IResizer
    {
        public void ResizeImageToFit(string sourceImage, int maxWidth, int maxHeight)
        {
            SKBitmap bitmap;
            SKEncodedImageFormat format;
            using (var codec = SKCodec.Create(sourceImage))
            {
                if (codec == null) return; // not a picture
                format = codec.EncodedFormat;
                bitmap = Images.Upright(SKBitmap.Decode(codec), codec.EncodedOrigin, out var turned);
                if (bitmap.Width <= maxWidth && bitmap.Height <= maxHeight && !turned) { bitmap.Dispose(); return; }
            }
            using (bitmap)
            using (var fitted = Images.Fit(bitmap, maxWidth, maxHeight))
            using (var data = fitted.Encode(format == SKEncodedImageFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 90))
            using (var file = File.Create(sourceImage))
                data.SaveTo(file);
        }
    }

    static class Images
    {
        /// <summary>A copy no larger than the box, in the same proportions (the bitmap itself when it fits).</summary>
        public static SKBitmap Fit(SKBitmap bitmap, double maxWidth, double maxHeight)
        {
            var scale = Math.Min(1, Math.Min(maxWidth / bitmap.Width, maxHeight / bitmap.Height));
            if (scale >= 1) return bitmap.Copy();
            var info = new SKImageInfo(Math.Max(1, (int)Math.Round(bitmap.Width * scale)), Math.Max(1, (int)Math.Round(bitmap.Height * scale)));
            return bitmap.Resize(info, SKFilterQuality.High);
        }

        /// <summary>Turns a camera picture as its EXIF orientation says (the re-encoded file loses that tag).</summary>
        public static SKBitmap Upright(SKBitmap bitmap, SKEncodedOrigin origin, out bool turned)
        {
            int degrees = origin == SKEncodedOrigin.RightTop ? 90 : origin == SKEncodedOrigin.BottomRight ? 180 : origin == SKEncodedOrigin.LeftBottom ? 270 : 0;
            turned = degrees != 0;
            if (!turned) return bitmap;
            var sideways = degrees != 180;
            var rotated = new SKBitmap(sideways ? bitmap.Height : bitmap.Width, sideways ? bitmap.Width : bitmap.Height);
            using (var canvas = new SKCanvas(rotated))
            {
                canvas.Translate(rotated.Width / 2f, rotated.Height / 2f);
                canvas.RotateDegrees(degrees);
                canvas.Translate(-bitmap.Width / 2f, -bitmap.Height / 2f);
                canvas.DrawBitmap(bitmap, 0, 0);
            }
            bitmap.Dispose();
            return rotated;
        }
    }
}
