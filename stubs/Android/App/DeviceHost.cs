// Stand-in for Mono.Android (the Android device's framework): the link between the framework and the
// stand-in device (stubs/Device). Not an Android type: it holds what the device owns - the UI thread's
// queue, the screen, the app and data folders, the content view, the dialogs on screen, and the reports.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Android.App
{
    public static class DeviceHost
    {
        private static readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static readonly List<Dialog> _dialogs = new List<Dialog>();
        private static string _app_dir;
        private static int _ui_thread = -1;

        /// <summary>What a person would see happen: "toast: …", "title: …", "open: …", "crash: …". The device prints it.</summary>
        public static Action<string> Report;
        /// <summary>The app's private files and shared preferences (the device's --data).</summary>
        public static string DataDir = "device-data";
        public static int ScreenWidth = 1280, ScreenHeight = 800;
        public static float Density = 1;
        /// <summary>The view the activity set with SetContentView.</summary>
        public static Views.View ContentView { get; internal set; }
        /// <summary>Milliseconds since the device started (SystemClock.uptimeMillis), the time base of MotionEvent times.</summary>
        public static long UptimeMillis => _clock.ElapsedMilliseconds;

        /// <summary>The app folder (holds Assets/ and Resources/): env VELRINIX_APP_DIR, else the nearest one up from the program, else from the current folder.</summary>
        public static string AppDir
        {
            get
            {
                if (_app_dir != null) return _app_dir;
                string dir = Environment.GetEnvironmentVariable("VELRINIX_APP_DIR");
                foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
                    for (DirectoryInfo d = new DirectoryInfo(start); dir == null && d != null; d = d.Parent)
                        if (Directory.Exists(Path.Combine(d.FullName, "Assets")) && Directory.Exists(Path.Combine(d.FullName, "Resources"))) dir = d.FullName;
                return _app_dir = dir ?? throw new DirectoryNotFoundException("app folder with Assets/ and Resources/ not found; set VELRINIX_APP_DIR");
            }
            set { _app_dir = value; }
        }

        public static void Say(string text) => Report?.Invoke(text);

        /// <summary>Hands work to the UI thread.</summary>
        public static void Post(Action work) => _queue.Add(work);

        public static bool IsUiThread => Environment.CurrentManagedThreadId == _ui_thread;

        /// <summary>Makes the calling thread the UI thread and runs the work handed to it for ms milliseconds (at least what is already queued).</summary>
        public static void Pump(int ms)
        {
            _ui_thread = Environment.CurrentManagedThreadId;
            long end = UptimeMillis + ms;
            while (true)
            {
                int left = (int)Math.Max(0, end - UptimeMillis);
                if (!_queue.TryTake(out Action work, left)) return;
                try { work(); }
                catch (Exception ex) { Say("crash: " + ex); }
            }
        }

        /// <summary>The dialog on top of the screen, or null.</summary>
        public static Dialog ShownDialog { get { lock (_dialogs) return _dialogs.Count > 0 ? _dialogs[^1] : null; } }

        internal static void Shown(Dialog dialog, bool showing)
        {
            lock (_dialogs) { _dialogs.Remove(dialog); if (showing) _dialogs.Add(dialog); }
        }
    }
}
