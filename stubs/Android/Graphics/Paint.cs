// Stand-in for Android's Mono.Android (Android.Graphics), drawing through SkiaSharp.
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>How to draw: colour, style, stroke width and text settings; wraps an SKPaint and an SKFont.</summary>
    public class Paint : Java.Lang.Object
    {
        /// <summary>Java enum class Paint.Style.</summary>
        public sealed class Style
        {
            public static Style Fill { get; } = new Style(SKPaintStyle.Fill);
            public static Style Stroke { get; } = new Style(SKPaintStyle.Stroke);

            internal readonly SKPaintStyle _sk_style;

            private Style(SKPaintStyle sk_style)
            {
                _sk_style = sk_style;
            }
        }

        /// <summary>Java enum class Paint.Align: where text is drawn relative to its x.</summary>
        public sealed class Align
        {
            public static Align Left { get; } = new Align(SKTextAlign.Left);
            public static Align Center { get; } = new Align(SKTextAlign.Center);
            public static Align Right { get; } = new Align(SKTextAlign.Right);

            internal readonly SKTextAlign _sk_align;

            private Align(SKTextAlign sk_align)
            {
                _sk_align = sk_align;
            }
        }

        private SKPaint _paint = new SKPaint();
        private SKFont _font = new SKFont(SKTypeface.Default, 12f);
        private Color _color = Color.Black;
        private Align _text_align = Align.Left;

        internal SKPaint SKPaint => _paint;
        internal SKFont SKFont => _font;

        /// <summary>As on Android: black, fill, hairline stroke, 12 px text, left aligned, no anti-aliasing.</summary>
        public Paint()
        {
            _paint.Color = _color.ToSKColor();
            _paint.Style = SKPaintStyle.Fill;
            _paint.StrokeWidth = 0f;
            _paint.IsAntialias = false;
            _font.Edging = SKFontEdging.Alias;
        }

        public Color Color
        {
            get { return _color; }
            set { _color = value; _paint.Color = value.ToSKColor(); }
        }

        public bool AntiAlias
        {
            get { return _paint.IsAntialias; }
            set
            {
                _paint.IsAntialias = value;
                _font.Edging = value ? SKFontEdging.Antialias : SKFontEdging.Alias;
            }
        }

        public float StrokeWidth
        {
            get { return _paint.StrokeWidth; }
            set { _paint.StrokeWidth = value; }
        }

        public float TextSize
        {
            get { return _font.Size; }
            set { _font.Size = value; }
        }

        public Align TextAlign
        {
            get { return _text_align; }
            set { _text_align = value; }
        }

        public void SetStyle(Style style)
        {
            _paint.Style = style._sk_style;
        }

        /// <summary>The advance width of the text in pixels.</summary>
        public float MeasureText(string text)
        {
            return _font.MeasureText(text ?? "", _paint);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _paint.Dispose();
                _font.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
