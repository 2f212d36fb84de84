// Stand-in for Mono.Android (the Android device's framework): Android.Content.
// Private files and shared preferences live in DeviceHost.DataDir (files/, shared_prefs/NAME.xml as on Android).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content.Res;

namespace Android.Content
{
    [Flags]
    public enum FileCreationMode { Private = 0, WorldReadable = 1 }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public string Action { get; }
        public Android.Net.Uri Data { get; }
    }

    public abstract class Context : Java.Lang.Object
    {
        private static string FilesDir => Path.Combine(DeviceHost.DataDir, "files");

        public AssetManager Assets { get; } = new AssetManager();

        /// <summary>The device has no other apps: a view intent is reported with the address it would open.</summary>
        public void StartActivity(Intent intent) { DeviceHost.Say("open: " + intent.Data); }

        public Stream OpenFileInput(string name)
        {
            string path = Path.Combine(FilesDir, name);
            if (!File.Exists(path)) throw new Java.IO.FileNotFoundException(path);
            return File.OpenRead(path);
        }

        public Stream OpenFileOutput(string name, FileCreationMode mode)
        {
            if (mode == FileCreationMode.WorldReadable) throw new System.Security.SecurityException("MODE_WORLD_READABLE no longer supported"); // as Android 7 (API 24) and later
            Directory.CreateDirectory(FilesDir);
            return new FileStream(Path.Combine(FilesDir, name), FileMode.Create, FileAccess.Write, FileShare.ReadWrite); // as Java: no lock against an open reader
        }

        /// <summary>
        /// The mode is ignored and each call rereads the file. Android keeps one instance per name,
        /// so a commit shows in every reader.
        /// </summary>
        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) { return new SharedPreferences(name); }
    }

    public interface ISharedPreferences
    {
        ISharedPreferencesEditor Edit();
        int GetInt(string key, int defValue);
        string GetString(string key, string defValue);
    }

    public interface ISharedPreferencesEditor
    {
        bool Commit();
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutString(string key, string value);
    }

    /// <summary>Android's XML preferences file: &lt;map&gt;&lt;string name=".."&gt;..&lt;/string&gt;&lt;int name=".." value=".."/&gt;&lt;/map&gt;.</summary>
    internal sealed class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        private readonly string _path;
        private readonly Dictionary<string, object> _map = new Dictionary<string, object>();

        public SharedPreferences(string name)
        {
            _path = Path.Combine(DeviceHost.DataDir, "shared_prefs", name + ".xml");
            if (File.Exists(_path))
                foreach (XElement e in XElement.Load(_path).Elements())
                    _map[(string)e.Attribute("name")] = e.Name == "int" ? (int)e.Attribute("value") : (object)e.Value;
        }

        /// <summary>
        /// The editor is a fresh copy read from disk, so after Commit this object still holds the
        /// old values, unlike Android.
        /// </summary>
        public ISharedPreferencesEditor Edit() { return new SharedPreferences(Path.GetFileNameWithoutExtension(_path)); }
        // A key of the other type throws ClassCastException on Android.
        public int GetInt(string key, int defValue) { return _map.TryGetValue(key, out object v) ? (int)v : defValue; }
        public string GetString(string key, string defValue) { return _map.TryGetValue(key, out object v) ? (string)v : defValue; }
        public ISharedPreferencesEditor PutInt(string key, int value) { _map[key] = value; return this; }
        public ISharedPreferencesEditor PutString(string key, string value) { _map[key] = value; return this; }

        public bool Commit()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            new XElement("map", _map.Select(p => p.Value is int i
                ? new XElement("int", new XAttribute("name", p.Key), new XAttribute("value", i))
                : new XElement("string", new XAttribute("name", p.Key), p.Value))).Save(_path);
            return true;
        }
    }
}
