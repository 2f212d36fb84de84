// Stand-in for Mono.Android (the Android device's framework): namespaces that src/ imports but takes no type from.
namespace Android.Graphics.Drawables { internal static class NamespaceMarker { } }
namespace Android.Runtime { public static class NamespaceMarker { } }
namespace Android.Text { public static class NamespaceMarker { } }
namespace Java.Net { public static class NamespaceMarker { } }
