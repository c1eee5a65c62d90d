// Stand-in for SkiaSharp.Views.Forms: SKCanvasView, whose InvalidateSurface() paints at once: it raises
// PaintSurface with a real SKSurface of the view's size (one pixel per unit), kept between paints as the
// Android view keeps its bitmap. It paints too when it is laid out or resized.
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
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

    public class SKCanvasView : View
    {
        // The size a view gets on the phone's screen when nothing else gives it one.
        internal const int ScreenWidth = 360;
        internal const int ScreenHeight = 640;

        SKSurface surface;
        SKImageInfo surfaceInfo;

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        // The size in pixels of the last paint.
        public SKSize CanvasSize { get; private set; }

        // Paints the view now: PaintSurface with a surface of the view's size.
        public void InvalidateSurface()
        {
            var info = new SKImageInfo(PixelSize(true), PixelSize(false), SKImageInfo.PlatformColorType, SKAlphaType.Premul);
            if (surface == null || info.Width != surfaceInfo.Width || info.Height != surfaceInfo.Height)
            {
                surface?.Dispose();
                surface = SKSurface.Create(info);
                surfaceInfo = info;
            }
            CanvasSize = new SKSize(info.Width, info.Height);
            OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
            surface.Canvas.Flush();
        }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);

        // As the Android view draws itself once it is laid out and again when its size changes.
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (width > 0 && height > 0) InvalidateSurface();
        }

        // The laid-out size, else the size requested, else that of the nearest container that has one
        // (the view fills it), else the phone's screen.
        int PixelSize(bool width)
        {
            for (Element element = this; element != null; element = element.Parent)
            {
                if (!(element is VisualElement visual)) continue;
                double laidOut = width ? visual.Width : visual.Height;
                if (laidOut > 0) return (int)Math.Ceiling(laidOut);
                double requested = width ? visual.WidthRequest : visual.HeightRequest;
                if (requested > 0) return (int)Math.Ceiling(requested);
            }
            return width ? ScreenWidth : ScreenHeight;
        }
    }
}
