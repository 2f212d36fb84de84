// Stand-in for Mono.Android (the Android device's framework): Android.App Dialog, AlertDialog and its Builder.
// An AlertDialog keeps what the builder gave it so that the device can show and operate it.
using System;
using Android.Content;
using Android.Views;

namespace Android.App
{
    public class Dialog : Java.Lang.Object
    {
        public void Show() { DeviceHost.Shown(this, true); }
        public void Dismiss() { DeviceHost.Shown(this, false); }
    }

    public class AlertDialog : Dialog
    {
        public const int ButtonPositive = -1, ButtonNegative = -2;
        private readonly Builder _b;

        private AlertDialog(Builder builder) { _b = builder; }

        // What the device shows (stand-in only).
        public string Title => _b._title;
        public string Message => _b._message;
        public string[] Items => _b._items;
        public View View => _b._view;
        public string PositiveText => _b._positive_text;
        public string NegativeText => _b._negative_text;

        /// <summary>A touch on list item `which`: its handler runs, then the dialog closes.</summary>
        public void ClickItem(int which) { Dismiss(); _b._items_handler?.Invoke(this, new DialogClickEventArgs(which)); }

        /// <summary>A touch on ButtonPositive or ButtonNegative: its handler runs, then the dialog closes.</summary>
        public void ClickButton(int which)
        {
            Dismiss();
            (which == ButtonPositive ? _b._positive : _b._negative)?.Invoke(this, new DialogClickEventArgs(which));
        }

        public class Builder : Java.Lang.Object
        {
            internal string _title, _message, _positive_text, _negative_text;
            internal string[] _items;
            internal View _view;
            internal EventHandler<DialogClickEventArgs> _items_handler, _positive, _negative;

            public Builder(Context context) { }
            public Builder SetTitle(string title) { _title = title; return this; }
            public Builder SetMessage(string message) { _message = message; return this; }
            public Builder SetIcon(int iconId) { return this; }
            public Builder SetView(View view) { _view = view; return this; }
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) { _items = items; _items_handler = handler; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { _positive_text = text; _positive = handler; return this; }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { _negative_text = text; _negative = handler; return this; }
            public AlertDialog Create() { return new AlertDialog(this); }
        }
    }
}
