// Stand-in for Mono.Android (the Android device's framework): Android.Content.PM.
namespace Android.Content.PM
{
    [System.Flags]
    public enum ConfigChanges { Orientation = 0x80 }
}
