// Stand-in for Mono.Android (the Android device's framework): Android.Widget.
// Widgets keep their state (text, checked, list items, handlers) so that the device can show and operate them.
using System;
using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }
    public enum ChoiceMode { None = 0, Single = 1 }
    public enum ToastLength { Short = 0, Long = 1 }

    /// <summary>Lays its children out one after another along Orientation, in equal shares.</summary>
    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public Orientation Orientation { get; set; }

        /// <summary>
        /// Each child gets an equal share of the length along Orientation and the full size across
        /// it, and layout params and weights are ignored, unlike Android, which measures each
        /// child. With 3 children across 100 pixels the edges fall at 0, 33, 66 and 100.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            int n = ChildCount, w = r - l, h = b - t;
            for (int i = 0; i < n; i++)
                if (Orientation == Orientation.Horizontal) GetChildAt(i).Layout(i * w / n, 0, (i + 1) * w / n, h);
                else GetChildAt(i).Layout(0, i * h / n, w, (i + 1) * h / n);
        }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }

    public class ScrollView : ViewGroup
    {
        public ScrollView(Context context) : base(context) { }
    }

    public class HorizontalScrollView : ViewGroup
    {
        public HorizontalScrollView(Context context) : base(context) { }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context) { }
        public string Text { get; set; } = "";
        public float TextSize { get; set; } = 14;
        public bool SingleLine { get; private set; }
        public void SetSingleLine() { SingleLine = true; }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public class CompoundButton : Button
    {
        public CompoundButton(Context context) : base(context) { }
        public virtual bool Checked { get; set; }
        public virtual void Toggle() { Checked = !Checked; }
        /// <summary>A click toggles the button, then its Click handlers run.</summary>
        public override bool PerformClick() { Toggle(); return base.PerformClick(); }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
    }

    /// <summary>Checking a radio button in a RadioGroup unchecks the others.</summary>
    public class RadioButton : CompoundButton
    {
        public RadioButton(Context context) : base(context) { }
        public override void Toggle() { if (!Checked) Checked = true; }
        public override bool Checked
        {
            get { return base.Checked; }
            set { base.Checked = value; if (value && Parent is RadioGroup group) group.Check(Id); }
        }
    }

    public class RadioGroup : LinearLayout
    {
        public RadioGroup(Context context) : base(context) { Orientation = Orientation.Vertical; }

        public int CheckedRadioButtonId { get; private set; } = -1;

        public void Check(int id)
        {
            if (CheckedRadioButtonId == id) return;
            CheckedRadioButtonId = id;
            for (int i = 0; i < ChildCount; i++)
                if (GetChildAt(i) is RadioButton b) b.Checked = b.Id == id;
        }
    }

    public interface IListAdapter
    {
        int Count { get; }
        object GetItem(int position);
    }

    public class ArrayAdapter<T> : Java.Lang.Object, IListAdapter
    {
        private readonly T[] _objects;
        /// <summary>
        /// The context and resource id are ignored in this stub, unlike Android, which builds each
        /// row from that resource.
        /// </summary>
        public ArrayAdapter(Context context, int textViewResourceId, T[] objects) { _objects = objects; }
        public int Count => _objects.Length;
        public object GetItem(int position) { return _objects[position]; }
    }

    public class AdapterView : ViewGroup
    {
        public AdapterView(Context context) : base(context) { }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        /// <summary>A touch on the row at position: the ItemClick handlers run.</summary>
        public bool PerformItemClick(View view, int position, long id)
        {
            ItemClick?.Invoke(this, new ItemClickEventArgs(this, view, position, id));
            return ItemClick != null;
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }
    }

    public class ListView : AdapterView
    {
        public ListView(Context context) : base(context) { }
        private IListAdapter _adapter;
        /// <summary>A new adapter clears the checked row, as ListView.setAdapter does.</summary>
        public IListAdapter Adapter { get { return _adapter; } set { _adapter = value; CheckedItemPosition = -1; } }
        public ChoiceMode ChoiceMode { get; set; }
        public int CheckedItemPosition { get; private set; } = -1;

        /// <summary>In single-choice mode the row clicked becomes the checked one.</summary>
        public new bool PerformItemClick(View view, int position, long id)
        {
            if (ChoiceMode == ChoiceMode.Single) CheckedItemPosition = position;
            return base.PerformItemClick(view, position, id);
        }
    }

    /// <summary>A short message on screen: the device reports "toast: TEXT".</summary>
    public class Toast : Java.Lang.Object
    {
        private string _text;
        private Toast(string text) { _text = text; }
        /// <summary>
        /// The context and duration are ignored in this stub, unlike Android, where the duration
        /// sets how long the toast stays on screen.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) { return new Toast(text); }
        /// <summary>
        /// Gravity and offsets are ignored in this stub, unlike Android, which places the toast
        /// with them.
        /// </summary>
        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) { }
        public void SetText(string text) { _text = text; }
        public void Show() { DeviceHost.Say("toast: " + _text); }
    }
}
