// Stand-in for Mono.Android (the Android device's framework): Android.App Activity and ActivityAttribute.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Activity : Context
    {
        private readonly Dictionary<int, Dialog> _managed = new Dictionary<int, Dialog>();
        private string _title;

        public Window Window { get; } = new Window();
        public IWindowManager WindowManager { get; } = new WindowManagerImpl();

        public string Title
        {
            get { return _title; }
            set { _title = value; DeviceHost.Say("title: " + value); }
        }

        /// <summary>
        /// Lifecycle bodies are empty here, so an override that skips the base call passes; Android
        /// throws SuperNotCalledException.
        /// </summary>
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnDestroy() { }
        protected virtual Dialog OnCreateDialog(int id) { return null; }
        public virtual bool OnCreateOptionsMenu(IMenu menu) { return true; }
        public virtual bool OnPrepareOptionsMenu(IMenu menu) { return true; }
        public virtual bool OnOptionsItemSelected(IMenuItem item) { return false; }

        public void SetContentView(View view) { DeviceHost.ContentView = view; }

        /// <summary>Runs at once on the UI thread, else hands the work to it.</summary>
        public void RunOnUiThread(Action action)
        {
            if (DeviceHost.IsUiThread) action(); else DeviceHost.Post(action);
        }

        /// <summary>Managed dialogs: created once through OnCreateDialog, reused until RemoveDialog.</summary>
        public void ShowDialog(int id)
        {
            Dialog dialog;
            lock (_managed)
                if (!_managed.TryGetValue(id, out dialog))
                    _managed[id] = dialog = OnCreateDialog(id) ?? throw new ArgumentException("no dialog with id " + id);
            dialog.Show();
        }

        public void RemoveDialog(int id)
        {
            lock (_managed)
                if (_managed.Remove(id, out Dialog dialog)) dialog.Dismiss();
        }

        private sealed class WindowManagerImpl : IWindowManager
        {
            public Display DefaultDisplay { get; } = new Display();
        }
    }
}
