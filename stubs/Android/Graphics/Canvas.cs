// Stand-in for Android's Mono.Android (Android.Graphics), drawing through SkiaSharp.
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>Draws into a Bitmap; wraps an SKCanvas.</summary>
    public class Canvas : Java.Lang.Object
    {
        private SKCanvas _canvas;

        /// <summary>A canvas that draws into the bitmap (the device draws its screen through this).</summary>
        public Canvas(Bitmap bitmap)
        {
            _canvas = new SKCanvas(bitmap.SKBitmap);
        }

        public int Save()
        {
            return _canvas.Save();
        }

        public void Restore()
        {
            _canvas.Restore();
        }

        public void Translate(float dx, float dy)
        {
            _canvas.Translate(dx, dy);
        }

        public void Scale(float sx, float sy)
        {
            _canvas.Scale(sx, sy);
        }

        public void Rotate(float degrees)
        {
            _canvas.RotateDegrees(degrees);
        }

        public void Rotate(float degrees, float px, float py)
        {
            _canvas.RotateDegrees(degrees, px, py);
        }

        /// <summary>Narrows the clip to the rectangle (the device clips each view to its laid-out place).</summary>
        public bool ClipRect(int left, int top, int right, int bottom)
        {
            _canvas.ClipRect(new SKRect(left, top, right, bottom));
            return !_canvas.LocalClipBounds.IsEmpty;
        }

        public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint)
        {
            _canvas.DrawLine(startX, startY, stopX, stopY, paint.SKPaint);
        }

        public void DrawRect(float left, float top, float right, float bottom, Paint paint)
        {
            _canvas.DrawRect(SKRect.Create(left, top, right - left, bottom - top), paint.SKPaint);
        }

        public void DrawCircle(float cx, float cy, float radius, Paint paint)
        {
            _canvas.DrawCircle(cx, cy, radius, paint.SKPaint);
        }

        public void DrawArc(RectF oval, float startAngle, float sweepAngle, bool useCenter, Paint paint)
        {
            _canvas.DrawArc(oval.ToSKRect(), startAngle, sweepAngle, useCenter, paint.SKPaint);
        }

        public void DrawPath(Path path, Paint paint)
        {
            _canvas.DrawPath(path.SKPath, paint.SKPaint);
        }

        /// <summary>Draws text with its baseline at y, placed about x by the paint's TextAlign.</summary>
        public void DrawText(string text, float x, float y, Paint paint)
        {
            // A null text draws an empty string here, where Android's Canvas.drawText throws a
            // NullPointerException.
            _canvas.DrawText(text ?? "", x, y, paint.TextAlign._sk_align, paint.SKFont, paint.SKPaint);
        }

        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint)
        {
            DrawBitmap(bitmap, src.ToSKRect(), dst.ToSKRect(), paint);
        }

        public void DrawBitmap(Bitmap bitmap, Rect src, RectF dst, Paint paint)
        {
            DrawBitmap(bitmap, src.ToSKRect(), dst.ToSKRect(), paint);
        }

        private void DrawBitmap(Bitmap bitmap, SKRect src, SKRect dst, Paint paint)
        {
            _canvas.DrawBitmap(bitmap.SKBitmap, src, dst, paint == null ? null : paint.SKPaint);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _canvas.Dispose();
            base.Dispose(disposing);
        }
    }
}
