/*
 * Draws a section separator with SkiaSharp: a grey background, a bold red title centred on the
 * canvas, and a red horizontal line on each side of it. The paint handler converts
 * device-independent sizes to pixels with a density measured against the main page width. Setting
 * Title invalidates the canvas so the handler redraws.
 */
using System;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static SkiaSharp.Views.Forms.Extensions;

namespace LORRERA.CustomElements
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class TextSeparatorView : ContentView
    {
        public TextSeparatorView ()
        {
            InitializeComponent ();
        }

        void OnCanvasViewPaintSurface (object sender, SKPaintSurfaceEventArgs args)
        {
            var info = args.Info;
            SKCanvas canvas = args.Surface.Canvas;

            // Density is canvas pixels per page unit; a 1080-pixel canvas on a 360-unit-wide page
            // gives 3.
            var density = (float)(info.Size.Width / ((VisualElement)Application.Current.MainPage).Width);

            var title = Title ?? string.Empty;

            var textPaint = new SKPaint
            {
                FakeBoldText = true,
                IsAntialias = true,
                Color = SKColors.Red,
                TextSize = (int)(15 * Math.Round ((double)density))
            };

            var textBounds = new SKRect ();
            textPaint.MeasureText (title, ref textBounds);

            var linePaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = SKColors.Red,
                StrokeWidth = 2 * density,
            };

            // MeasureText gives bounds relative to the drawing origin, so subtracting their
            // midpoint centres the glyph box on the canvas; yText is the baseline.
            float xText = info.Width / 2 - textBounds.MidX;
            float yText = info.Height / 2 - textBounds.MidY;

            float leftMargin = 16 * density;
            // Both lines sit 4 units above the text baseline.
            float lineOffset = -4 * density;

            canvas.Clear (Color.FromHex ("#e7e7e7").ToSKColor ());

            // Draw left color line
            canvas.DrawLine (leftMargin / 2, yText + lineOffset, xText - leftMargin, yText + lineOffset, linePaint);

            // Draw right color line
            canvas.DrawLine (info.Size.Width - leftMargin / 2, yText + lineOffset, xText + leftMargin + textBounds.Width, yText + lineOffset, linePaint);

            // Draw title
            canvas.DrawText (title, xText, yText, textPaint);
        }

        public static readonly BindableProperty TitleProperty = BindableProperty.Create (nameof (Title), typeof(string), typeof(TextSeparatorView), null, BindingMode.TwoWay, null, TitlePropertyChanged);

        public string Title
        {
            get => (string)GetValue (TitleProperty);
            set => SetValue (TitleProperty, value);
        }

        static void TitlePropertyChanged (BindableObject bindable, object oldValue, object value)
        {
            var this_ = (TextSeparatorView)bindable;
            this_.Title = (string)value;
            // Invalidating the surface raises OnCanvasViewPaintSurface again, so the new title is
            // measured and drawn.
            this_.CanvasView.InvalidateSurface ();
        }
    }
}
