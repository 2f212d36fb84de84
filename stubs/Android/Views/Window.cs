// Stand-in for Mono.Android (the Android device's framework): Android.Views window, display and flags.
using Android.Util;

namespace Android.Views
{
    public enum GravityFlags { Center = 0x11 }

    [System.Flags]
    public enum WindowManagerFlags { KeepScreenOn = 0x80 }

    public class Window : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; private set; }
        public void AddFlags(WindowManagerFlags flags) { Flags |= flags; }
        public void ClearFlags(WindowManagerFlags flags) { Flags &= ~flags; }
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    public class Display : Java.Lang.Object
    {
        /// <summary>
        /// Sets only Density; Android's getMetrics also fills the screen size and other fields.
        /// </summary>
        public void GetMetrics(DisplayMetrics outMetrics) { outMetrics.Density = Android.App.DeviceHost.Density; }
    }
}
