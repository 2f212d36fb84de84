// Stand-in for Mono.Android (the Android device's framework): Android.Util.
namespace Android.Util
{
    public interface IAttributeSet { }

    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; } = 1;
    }

    public static class FloatMath
    {
        public static float Sqrt(float value) { return System.MathF.Sqrt(value); }
    }
}
