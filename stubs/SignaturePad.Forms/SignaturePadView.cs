// Stand-in for SignaturePad.Forms' SignaturePadView (not served here). It keeps the strokes drawn on it (fed
// by the terminal host through AddStroke/Clear, the only members the real view does not have) and encodes
// them with SkiaSharp, as SignaturePage.xaml.cs expects from GetImageStreamAsync.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    public class SignaturePadView : View
    {
        public static readonly BindableProperty StrokeWidthProperty =
            BindableProperty.Create(nameof(StrokeWidth), typeof(float), typeof(SignaturePadView), 2f);
        public static readonly BindableProperty CaptionTextProperty =
            BindableProperty.Create(nameof(CaptionText), typeof(string), typeof(SignaturePadView), null);
        public static readonly BindableProperty ClearTextProperty =
            BindableProperty.Create(nameof(ClearText), typeof(string), typeof(SignaturePadView), null);

        readonly List<Point[]> strokes = new List<Point[]>();

        public float StrokeWidth { get => (float)GetValue(StrokeWidthProperty); set => SetValue(StrokeWidthProperty, value); }
        public string CaptionText { get => (string)GetValue(CaptionTextProperty); set => SetValue(CaptionTextProperty, value); }
        public string ClearText { get => (string)GetValue(ClearTextProperty); set => SetValue(ClearTextProperty, value); }

        public bool IsBlank => strokes.Count == 0;

        /// <summary>Host hook: adds one stroke, in view units (a single point draws a dot).</summary>
        public void AddStroke(IEnumerable<Point> points)
        {
            var stroke = points?.ToArray() ?? Array.Empty<Point>();
            if (stroke.Length == 0) return;
            strokes.Add(stroke);
            OnPropertyChanged(nameof(IsBlank));
        }

        /// <summary>Host hook: what the pad's clear button (ClearText) does.</summary>
        public void Clear()
        {
            strokes.Clear();
            OnPropertyChanged(nameof(IsBlank));
        }

        /// <summary>
        /// Draws the strokes on the fill colour and encodes them; cropped to the strokes' bounds when
        /// shouldCrop, otherwise the view's size (grown to hold every stroke). Null when the pad is blank.
        /// The image keeps the strokes' own scale, so keepAspectRatio has nothing to change.
        /// </summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, Color strokeColor, Color fillColor, bool shouldCrop, bool keepAspectRatio)
        {
            if (IsBlank) return Task.FromResult<Stream>(null);

            float half = Math.Max(StrokeWidth, 1f) / 2f;
            var all = strokes.SelectMany(s => s).ToArray();
            var bounds = new SKRect(
                (float)all.Min(p => p.X) - half, (float)all.Min(p => p.Y) - half,
                (float)all.Max(p => p.X) + half, (float)all.Max(p => p.Y) + half);
            if (!shouldCrop)
                bounds = new SKRect(0, 0, Math.Max((float)Width, bounds.Right), Math.Max((float)Height, bounds.Bottom));

            int w = Math.Max(1, (int)Math.Ceiling(bounds.Width)), h = Math.Max(1, (int)Math.Ceiling(bounds.Height));
            using (var surface = SKSurface.Create(new SKImageInfo(w, h)))
            using (var paint = new SKPaint
            {
                Color = ToSK(strokeColor), StrokeWidth = Math.Max(StrokeWidth, 1f), IsAntialias = true,
                Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round,
            })
            {
                var canvas = surface.Canvas;
                canvas.Clear(ToSK(fillColor));
                canvas.Translate(-bounds.Left, -bounds.Top);
                foreach (var stroke in strokes)
                {
                    if (stroke.Length == 1)
                    {
                        canvas.DrawPoint((float)stroke[0].X, (float)stroke[0].Y, paint);
                        continue;
                    }
                    using (var path = new SKPath())
                    {
                        path.MoveTo((float)stroke[0].X, (float)stroke[0].Y);
                        for (int i = 1; i < stroke.Length; i++) path.LineTo((float)stroke[i].X, (float)stroke[i].Y);
                        canvas.DrawPath(path, paint);
                    }
                }
                canvas.Flush();

                using (var image = surface.Snapshot())
                using (var data = image.Encode(format == SignatureImageFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 100))
                {
                    var stream = new MemoryStream();
                    data.SaveTo(stream);
                    stream.Position = 0;
                    return Task.FromResult<Stream>(stream);
                }
            }
        }

        static SKColor ToSK(Color c) => c.IsDefault ? SKColors.Transparent
            : new SKColor((byte)(c.R * 255), (byte)(c.G * 255), (byte)(c.B * 255), (byte)(c.A * 255));
    }
}
