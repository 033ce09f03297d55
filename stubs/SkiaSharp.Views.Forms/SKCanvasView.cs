// Stand-in for SkiaSharp.Views.Forms' SKCanvasView (not served here). Painting really happens: a redraw makes an
// SKSurface of the view's size (Width/Height, else WidthRequest/HeightRequest, at least 1x1 pixel) and raises
// PaintSurface on it. As on a device, InvalidateSurface only asks for a redraw, which runs on the main thread
// (Device.BeginInvokeOnMainThread); a new size also redraws.
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKCanvasView : View
    {
        bool redrawPending;

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public void InvalidateSurface()
        {
            if (redrawPending) return;
            redrawPending = true;
            try { Device.BeginInvokeOnMainThread(Paint); }
            catch { redrawPending = false; throw; }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (width > 0 && height > 0) InvalidateSurface();
        }

        void Paint()
        {
            redrawPending = false;
            int width = Pixels(Width, WidthRequest), height = Pixels(Height, HeightRequest);
            var info = new SKImageInfo(width, height, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
            using (var surface = SKSurface.Create(info))
            {
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                surface.Canvas.Flush();
            }
        }

        static int Pixels(double size, double request) =>
            Math.Max(1, (int)Math.Ceiling(size > 0 ? size : request > 0 ? request : 1));
    }

    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }
}
