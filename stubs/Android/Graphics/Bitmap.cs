// Stand-in for Android's Mono.Android (Android.Graphics), drawing through SkiaSharp.
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>A grid of pixels; wraps an SKBitmap.</summary>
    public class Bitmap : Java.Lang.Object
    {
        /// <summary>Java enum class Bitmap.Config: the pixel format of a new bitmap.</summary>
        public sealed class Config
        {
            public static Config Argb8888 { get; } = new Config();

            private Config()
            {
            }
        }

        private SKBitmap _bitmap;

        internal SKBitmap SKBitmap => _bitmap;

        internal Bitmap(SKBitmap bitmap)
        {
            _bitmap = bitmap;
        }

        public int Width => _bitmap.Width;
        public int Height => _bitmap.Height;

        /// <summary>A new transparent bitmap of width x height pixels (the device makes its screen with this).</summary>
        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            SKBitmap bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            bitmap.Erase(SKColors.Transparent);
            return new Bitmap(bitmap);
        }

        /// <summary>Not Android: the stand-in device saves a screen shot with this.</summary>
        public void SaveAsPng(string file)
        {
            using (SKImage image = SKImage.FromBitmap(_bitmap))
            using (SKData data = image.Encode(SKEncodedImageFormat.Png, 100))
            using (FileStream stream = File.Create(file))
            {
                data.SaveTo(stream);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _bitmap.Dispose();
            base.Dispose(disposing);
        }
    }
}
