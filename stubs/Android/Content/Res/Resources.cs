// Stand-in for Mono.Android (the Android device's framework): Android.Content.Res.
// No Orientation enum here: AirMissionDialog imports this namespace and Android.Widget together.
using System.IO;

namespace Android.Content.Res
{
    /// <summary>The app's resources (the type of View.Resources); BitmapFactory.DecodeResource reads them.</summary>
    public class Resources : Java.Lang.Object
    {
    }

    /// <summary>The app's Assets/ folder.</summary>
    public class AssetManager : Java.Lang.Object
    {
        /// <summary>Opens Assets/NAME; a missing asset throws as Android does.</summary>
        public Stream Open(string fileName)
        {
            string path = System.IO.Path.Combine(Android.App.DeviceHost.AppDir, "Assets", fileName);
            if (!File.Exists(path)) throw new Java.IO.FileNotFoundException(fileName);
            return File.OpenRead(path);
        }
    }
}
