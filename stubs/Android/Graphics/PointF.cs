// Stand-in for Android's Mono.Android (Android.Graphics), drawing through SkiaSharp.
namespace Android.Graphics
{
    /// <summary>A point with float coordinates.</summary>
    public class PointF : Java.Lang.Object
    {
        public float X { get; set; }
        public float Y { get; set; }

        public PointF()
        {
        }
    }
}
