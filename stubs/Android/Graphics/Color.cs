// Stand-in for Android's Mono.Android (Android.Graphics), drawing through SkiaSharp.
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>A 32-bit ARGB colour, a value type as in Xamarin.Android.</summary>
    public struct Color
    {
        private readonly uint _argb;

        private Color(uint argb)
        {
            _argb = argb;
        }

        public static Color Black => Argb(0xff, 0x00, 0x00, 0x00);
        public static Color White => Argb(0xff, 0xff, 0xff, 0xff);
        public static Color Red => Argb(0xff, 0xff, 0x00, 0x00);

        public static Color Rgb(int red, int green, int blue)
        {
            return Argb(0xff, red, green, blue);
        }

        public static Color Argb(int alpha, int red, int green, int blue)
        {
            return new Color(((uint)(alpha & 0xff) << 24) | ((uint)(red & 0xff) << 16) | ((uint)(green & 0xff) << 8) | (uint)(blue & 0xff));
        }

        internal SKColor ToSKColor()
        {
            return new SKColor(_argb);
        }
    }
}
