// Stand-in for the Android device: launches the app's main Activity, lays out and draws its views,
// runs the UI thread (DeviceHost's queue) and turns text commands into touches, menu and dialog actions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace VelrinixDevice
{
    public sealed class Device
    {
        private readonly TextWriter _out;
        private readonly int _width, _height;
        private Menu _menu;
        private bool _paused, _quit;
        private View _target;           // the view that took the current touch gesture
        private float _target_x, _target_y;
        private long _down_time;

        public Device(int width, int height, string dataDir, TextWriter output)
        {
            _out = output; _width = width; _height = height;
            DeviceHost.ScreenWidth = width; DeviceHost.ScreenHeight = height;
            DeviceHost.DataDir = dataDir;
            Directory.CreateDirectory(dataDir);
            DeviceHost.Report = Print;
        }

        public Activity Activity { get; private set; }

        /// <summary>The app's activity marked [Activity(MainLauncher = true)].</summary>
        public static Type FindLauncher()
        {
            return Assembly.Load("FleetBattleSchool").GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t)
                && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                ?? throw new InvalidOperationException("FleetBattleSchool has no [Activity(MainLauncher = true)]");
        }

        /// <summary>Starts the app as Android does; the calling thread becomes the UI thread.</summary>
        public void Start()
        {
            DeviceHost.Pump(0);
            // Android calls OnStart between OnCreate and OnResume, and it measures views before it
            // lays them out. This device skips OnStart and the measure pass, and lays the content
            // view out at the full screen size.
            Activity = (Activity)Activator.CreateInstance(FindLauncher(), true);
            Lifecycle("OnCreate", (object)null);
            Lifecycle("OnResume");
            DeviceHost.ContentView?.Layout(0, 0, _width, _height);
            DeviceHost.Pump(0);
        }

        /// <summary>Starts the app, then runs the commands read one a line on the UI thread until quit or end of input; 1 if the start crashed.</summary>
        public int Run(TextReader input)
        {
            try { Start(); }
            catch (Exception ex) { Print("crash: " + ex); return 1; }
            SemaphoreSlim done = new SemaphoreSlim(0);
            Thread reader = new Thread(() =>
            {
                for (string line; !_quit && (line = input.ReadLine()) != null; done.Wait())
                    DeviceHost.Post(() => { Execute(line); done.Release(); });
                DeviceHost.Post(() => { if (!_quit) Execute("quit"); });
            }) { IsBackground = true };
            reader.Start();
            while (!_quit) DeviceHost.Pump(100);
            return 0;
        }

        /// <summary>Runs one command; call it on the UI thread.</summary>
        public void Execute(string line)
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            string rest = w.Length > 1 ? line.Trim().Substring(w[0].Length).Trim() : "";
            int N(int i) => int.Parse(w[i]);
            // An exception thrown by the app is printed as a crash and the device goes on to the
            // next command; on Android an uncaught exception ends the app's process.
            try
            {
                switch (w[0])
                {
                    case "screen": Screen(rest); break;
                    case "menu": Menu(rest); break;
                    case "dialog": ShowDialog(); break;
                    case "item": Item(N(1) - 1); break;
                    case "button": Button(w[1]); break;
                    // Here back only dismisses the dialog on top and is an error when none is
                    // shown; on Android, back with no dialog open leaves the activity.
                    case "back": (DeviceHost.ShownDialog ?? throw new InvalidOperationException("no dialog")).Dismiss(); break;
                    case "type": ((TextView)DialogView(N(1))).Text = rest.Substring(w[1].Length).Trim(); break;
                    case "click": Click(DialogView(N(1))); break;
                    case "tap": Gesture(new[] { P(w, 1) }, 50); break;
                    case "double": Gesture(new[] { P(w, 1) }, 40); Step(60); Gesture(new[] { P(w, 1) }, 40); break;
                    case "long": Gesture(Enumerable.Range(0, (w.Length - 1) / 2).Select(i => P(w, 1 + 2 * i)).ToArray(), 600); break;
                    case "drag": Gesture(new[] { P(w, 1), P(w, 3) }, 0); break;
                    case "pinch": Pinch(P(w, 1), float.Parse(w[3])); break;
                    case "wait": Step(N(1)); break;
                    case "pause": if (!_paused) Lifecycle("OnPause"); _paused = true; break;
                    case "resume": if (_paused) Lifecycle("OnResume"); _paused = false; break;
                    case "quit":
                        // Android calls OnStop between OnPause and OnDestroy; this device skips
                        // OnStop.
                        if (!_paused) Lifecycle("OnPause");
                        _paused = _quit = true;
                        Lifecycle("OnDestroy");
                        while (DeviceHost.ShownDialog is Dialog shown) shown.Dismiss();   // the window goes with the activity
                        break;
                    default: Print("unknown command: " + w[0]); break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is InvalidOperationException || ex is InvalidCastException && w[0] == "type")
            {
                Print("error: " + line + ": " + ex.Message);
            }
            catch (Exception ex) { Print("crash: " + ex); }
        }

        private void Print(string text) { lock (_out) { _out.WriteLine(text); _out.Flush(); } }

        private void Lifecycle(string name, params object[] args)
        {
            typeof(Activity).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Activity, BindingFlags.DoNotWrapExceptions, null, args, null);
        }

        /// <summary>Lets time pass on the UI thread: the app's timers run and their UI work is done.</summary>
        private static void Step(int ms) { DeviceHost.Pump(ms); }

        private void Screen(string file)
        {
            Bitmap bitmap = Bitmap.CreateBitmap(_width, _height, Bitmap.Config.Argb8888);
            Canvas canvas = new Canvas(bitmap);
            if (DeviceHost.ContentView != null) Draw(canvas, DeviceHost.ContentView);
            bitmap.SaveAsPng(file);
            Print("screen: " + file);
        }

        private static void Draw(Canvas canvas, View view)
        {
            canvas.Save();
            canvas.Translate(view.Left, view.Top);
            canvas.ClipRect(0, 0, view.Width, view.Height);
            view.Draw(canvas);
            if (view is ViewGroup group)
                for (int i = 0; i < group.ChildCount; i++) Draw(canvas, group.GetChildAt(i));
            canvas.Restore();
        }

        private void Menu(string title)
        {
            if (_menu == null) { _menu = new Menu(); Activity.OnCreateOptionsMenu(_menu); }
            Activity.OnPrepareOptionsMenu(_menu);
            if (title == "")
            {
                Print("menu: " + string.Join(" | ", _menu.Items.Select(i => i.Title)));
                return;
            }
            MenuItem item = _menu.Items.Find(i => string.Equals(i.Title, title, StringComparison.OrdinalIgnoreCase))
                ?? _menu.Items.Find(i => i.Title.Contains(title, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("no menu item " + title);
            Activity.OnOptionsItemSelected(item);
        }

        private static AlertDialog Dialog => DeviceHost.ShownDialog as AlertDialog ?? throw new InvalidOperationException("no dialog on screen");

        /// <summary>The dialog's views, depth first, with their depth.</summary>
        private static List<(View View, int Depth)> DialogViews()
        {
            List<(View, int)> list = new List<(View, int)>();
            void Add(View v, int depth)
            {
                if (v == null) return;
                list.Add((v, depth));
                if (v is ViewGroup g && !(v is AdapterView))
                    for (int i = 0; i < g.ChildCount; i++) Add(g.GetChildAt(i), depth + 1);
            }
            Add(Dialog.View, 0);
            return list;
        }

        private static View DialogView(int n)
        {
            List<(View View, int Depth)> views = DialogViews();
            if (n < 1 || n > views.Count) throw new InvalidOperationException("no view " + n);
            return views[n - 1].View;
        }

        private void ShowDialog()
        {
            if (!(DeviceHost.ShownDialog is AlertDialog d)) { Print("dialog: none"); return; }
            Print("dialog: " + d.Title);
            if (d.Message != null) Print("  message: " + d.Message.Replace("\n", "\n           "));
            for (int i = 0; d.Items != null && i < d.Items.Length; i++) Print($"  item {i + 1}: {d.Items[i]}");
            List<(View View, int Depth)> views = DialogViews();
            for (int i = 0; i < views.Count; i++)
                Print($"  {i + 1,3} {new string(' ', 2 * views[i].Depth)}{Describe(views[i].View)}");
            if (d.PositiveText != null) Print("  button positive: " + d.PositiveText);
            if (d.NegativeText != null) Print("  button negative: " + d.NegativeText);
        }

        private static string Describe(View v)
        {
            string text = v switch
            {
                WebView web => $"WebView {web.Url}: {web.Text}",
                RadioButton b => $"RadioButton ({(b.Checked ? "x" : " ")}) {b.Text}",
                CheckBox b => $"CheckBox [{(b.Checked ? "x" : " ")}] {b.Text}",
                TextView t => $"{v.GetType().Name} \"{t.Text}\"",
                RadioGroup g => $"RadioGroup checked={g.CheckedRadioButtonId}",
                ListView l => "ListView" + string.Concat(Enumerable.Range(0, l.Adapter?.Count ?? 0).Select(i =>
                    $"\n        {(i == l.CheckedItemPosition ? "(x)" : "( )")} row {i + 1}: {l.Adapter.GetItem(i)}")),
                _ => v.GetType().Name,
            };
            return v.Enabled ? text : text + " (disabled)";
        }

        private static void Item(int which)
        {
            AlertDialog d = Dialog;
            if (d.Items != null)
            {
                if (which < 0 || which >= d.Items.Length) throw new InvalidOperationException("no item " + (which + 1));
                d.ClickItem(which);
                return;
            }
            ListView list = DialogViews().Select(p => p.View).OfType<ListView>().FirstOrDefault()
                ?? throw new InvalidOperationException("dialog has no list");
            if (which < 0 || which >= (list.Adapter?.Count ?? 0)) throw new InvalidOperationException("no item " + (which + 1));
            list.PerformItemClick(null, which, which);
        }

        private static void Button(string which)
        {
            AlertDialog d = Dialog;
            bool positive = which == "positive";
            if ((positive ? d.PositiveText : which == "negative" ? d.NegativeText : null) == null)
                throw new InvalidOperationException("no button " + which);
            d.ClickButton(positive ? AlertDialog.ButtonPositive : AlertDialog.ButtonNegative);
        }

        private void Click(View view)
        {
            if (!view.Enabled) { Print("disabled"); return; }
            view.PerformClick();
        }

        private static (float X, float Y) P(string[] w, int i) { return (float.Parse(w[i]), float.Parse(w[i + 1])); }

        /// <summary>One finger: down at the first point, held for holdMs, moved through the others, up at the last.</summary>
        private void Gesture((float X, float Y)[] points, int holdMs)
        {
            Touch(MotionEventActions.Down, points[0]);
            Step(holdMs);
            for (int p = 1; p < points.Length; p++)
                for (int s = 1; s <= 8; s++)
                {
                    Step(16);
                    Touch(MotionEventActions.Move, (points[p - 1].X + (points[p].X - points[p - 1].X) * s / 8,
                                                    points[p - 1].Y + (points[p].Y - points[p - 1].Y) * s / 8));
                }
            Touch(MotionEventActions.Up, points[^1]);
        }

        /// <summary>Two fingers 100 px apart around the point, spread or pinched to scale times that distance.</summary>
        private void Pinch((float X, float Y) at, float scale)
        {
            const MotionEventActions second = (MotionEventActions)(1 << MotionEvent.ActionPointerIndexShift);
            (float X, float Y)[] Fingers(float d) => new[] { (at.X - d / 2, at.Y), (at.X + d / 2, at.Y) };
            Touch(MotionEventActions.Down, Fingers(100)[0]);
            Step(20);
            Touch(MotionEventActions.PointerDown | second, Fingers(100));
            for (int s = 1; s <= 8; s++) { Step(16); Touch(MotionEventActions.Move, Fingers(100 + (100 * scale - 100) * s / 8)); }
            Touch(MotionEventActions.PointerUp | second, Fingers(100 * scale));
            Step(16);
            Touch(MotionEventActions.Up, Fingers(100 * scale)[0]);
        }

        /// <summary>Delivers a touch in screen coordinates to the view that took the gesture (chosen on Down).</summary>
        private void Touch(MotionEventActions action, params (float X, float Y)[] pointers)
        {
            long now = DeviceHost.UptimeMillis;
            MotionEvent Event() => MotionEvent.Obtain(_down_time, now, action,
                pointers.Select(p => p.X - _target_x).ToArray(), pointers.Select(p => p.Y - _target_y).ToArray());
            if (action == MotionEventActions.Down)
            {
                _down_time = now;
                // The search starts at the activity's content view even while a dialog is shown,
                // whereas on Android the dialog's window on top takes the touch. After a view
                // turns the Down away, the event goes straight to its parent; Android first offers
                // it to sibling views under the point.
                for (_target = ViewAt(DeviceHost.ContentView, pointers[0].X, pointers[0].Y); _target != null; _target = _target.Parent)
                {
                    (_target_x, _target_y) = Origin(_target);
                    if (_target.Enabled && _target.OnTouchEvent(Event())) return;
                }
                return;
            }
            if (_target != null) _target.OnTouchEvent(Event());
            if (action == MotionEventActions.Up) _target = null;
        }

        private static (float, float) Origin(View v)
        {
            float x = 0, y = 0;
            for (; v != null; v = v.Parent) { x += v.Left; y += v.Top; }
            return (x, y);
        }

        /// <summary>The deepest view under the point (screen coordinates), the last drawn first.</summary>
        private static View ViewAt(View v, float x, float y)
        {
            if (v == null || x < v.Left || y < v.Top || x >= v.Right || y >= v.Bottom) return null;
            if (v is ViewGroup g)
                for (int i = g.ChildCount - 1; i >= 0; i--)
                    if (ViewAt(g.GetChildAt(i), x - v.Left, y - v.Top) is View hit) return hit;
            return v;
        }
    }
}
