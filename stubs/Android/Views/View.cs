// Stand-in for Mono.Android (the Android device's framework): Android.Views View and ViewGroup.
// Views keep their laid-out place (Left, Top, Right, Bottom); the device draws and touches them there.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Util;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        private static readonly Resources _resources = new Resources();
        private int _invalidate_posted;

        public View(Context context) { Context = context; }
        public View(Context context, IAttributeSet attrs) : this(context) { }
        public View(Context context, IAttributeSet attrs, int defStyle) : this(context) { }

        public Context Context { get; }
        public ViewGroup Parent { get; internal set; }
        public Resources Resources => _resources;
        public int Id { get; set; } = -1;
        public bool Enabled { get; set; } = true;
        public bool VerticalScrollBarEnabled { get; set; }
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }
        public int Width => Right - Left;
        public int Height => Bottom - Top;

        public event EventHandler Click;

        /// <summary>A click on the view: its Click handlers run.</summary>
        public virtual bool PerformClick() { Click?.Invoke(this, EventArgs.Empty); return Click != null; }

        /// <summary>Places the view in its parent and lets it lay out its content.</summary>
        public void Layout(int l, int t, int r, int b)
        {
            bool changed = l != Left || t != Top || r != Right || b != Bottom;
            Left = l; Top = t; Right = r; Bottom = b;
            OnLayout(changed, l, t, r, b);
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }

        /// <summary>Draws the view (not its children) onto a canvas whose origin is the view's top left.</summary>
        public void Draw(Canvas canvas) { OnDraw(canvas); }

        protected virtual void OnDraw(Canvas canvas) { }

        public virtual bool OnTouchEvent(MotionEvent e) { return false; }

        /// <summary>Marks the view for redrawing; the device draws the whole tree on each screen.</summary>
        public void Invalidate() { Volatile.Write(ref _invalidate_posted, 0); }

        /// <summary>Hands Invalidate to the UI thread (once until it has run).</summary>
        public void PostInvalidate()
        {
            if (Interlocked.Exchange(ref _invalidate_posted, 1) == 0) DeviceHost.Post(Invalidate);
        }
    }

    /// <summary>A view with children; lays each child over its whole area unless a subclass says otherwise.</summary>
    public class ViewGroup : View
    {
        private readonly List<View> _children = new List<View>();

        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public int ChildCount => _children.Count;
        public View GetChildAt(int index) { return index >= 0 && index < _children.Count ? _children[index] : null; }
        public void AddView(View child) { child.Parent = this; _children.Add(child); }
        public void AddView(View child, LayoutParams layoutParams) { AddView(child); }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            foreach (View child in _children) child.Layout(0, 0, r - l, b - t);
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1, WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; }
            public int Height { get; }
        }
    }
}
