// Stand-in for Mono.Android (the Android device's framework): Android.OS.
namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }
}
