// Stand-in for Mono.Android (the Android device's framework): Android.Views MotionEvent with Android's action codes.
namespace Android.Views
{
    public enum MotionEventActions
    {
        Down = 0, Up = 1, Move = 2, Cancel = 3, PointerDown = 5, PointerUp = 6,
        Mask = 0xff, PointerIndexMask = 0xff00,
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        public const int ActionPointerIndexShift = 8;
        private readonly float[] _x, _y;

        private MotionEvent(long downTime, long eventTime, MotionEventActions action, float[] xs, float[] ys)
        {
            DownTime = downTime; EventTime = eventTime; Action = action; _x = xs; _y = ys;
        }

        /// <summary>An event with one position per pointer (times in ms of DeviceHost.UptimeMillis).</summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float[] xs, float[] ys)
        {
            return new MotionEvent(downTime, eventTime, action, (float[])xs.Clone(), (float[])ys.Clone());
        }

        public MotionEventActions Action { get; }
        public long DownTime { get; }
        public long EventTime { get; }
        public int PointerCount => _x.Length;
        public float GetX() { return _x[0]; }
        public float GetY() { return _y[0]; }
        public float GetX(int pointerIndex) { return _x[pointerIndex]; }
        public float GetY(int pointerIndex) { return _y[pointerIndex]; }

        /// <summary>Moves every pointer, e.g. from screen to view coordinates.</summary>
        public void OffsetLocation(float deltaX, float deltaY)
        {
            for (int i = 0; i < _x.Length; i++) { _x[i] += deltaX; _y[i] += deltaY; }
        }
    }
}
