// Stand-in for Android's Mono.Android (Android.Graphics), drawing through SkiaSharp.
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>A rectangle with int edges (left, top, right, bottom).</summary>
    public class Rect : Java.Lang.Object
    {
        /// <summary>
        /// Edges are private here and can be read only through ToSKRect, unlike Android, whose Rect
        /// exposes left, top, right and bottom as public fields.
        /// </summary>
        private int _left;
        private int _top;
        private int _right;
        private int _bottom;

        public Rect()
        {
        }

        public Rect(int left, int top, int right, int bottom)
        {
            Set(left, top, right, bottom);
        }

        public void Set(int left, int top, int right, int bottom)
        {
            _left = left;
            _top = top;
            _right = right;
            _bottom = bottom;
        }

        internal SKRect ToSKRect()
        {
            return new SKRect(_left, _top, _right, _bottom);
        }
    }

    /// <summary>A rectangle with float edges (left, top, right, bottom).</summary>
    public class RectF : Java.Lang.Object
    {
        private float _left;
        private float _top;
        private float _right;
        private float _bottom;

        public RectF()
        {
        }

        public void Set(float left, float top, float right, float bottom)
        {
            _left = left;
            _top = top;
            _right = right;
            _bottom = bottom;
        }

        internal SKRect ToSKRect()
        {
            return new SKRect(_left, _top, _right, _bottom);
        }
    }
}
