// Stand-in for Android's Mono.Android (Android.Graphics), drawing through SkiaSharp.
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>A geometric path; wraps an SKPath.</summary>
    public class Path : Java.Lang.Object
    {
        private SKPath _path = new SKPath();

        internal SKPath SKPath => _path;

        public Path()
        {
        }

        public void Reset()
        {
            _path.Reset();
        }

        public void MoveTo(float x, float y)
        {
            _path.MoveTo(x, y);
        }

        public void LineTo(float x, float y)
        {
            _path.LineTo(x, y);
        }

        /// <summary>Appends an arc of the oval, joined to the current point by a line (forceMoveTo false).</summary>
        public void ArcTo(RectF oval, float startAngle, float sweepAngle)
        {
            _path.ArcTo(oval.ToSKRect(), startAngle, sweepAngle, false);
        }

        public void Close()
        {
            _path.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _path.Dispose();
            base.Dispose(disposing);
        }
    }
}
