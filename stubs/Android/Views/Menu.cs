// Stand-in for Mono.Android (the Android device's framework): Android.Views options menu.
using System.Collections.Generic;

namespace Android.Views
{
    public interface IMenu
    {
        IMenuItem Add(int groupId, int itemId, int order, string title);
        IMenuItem FindItem(int id);
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        IMenuItem SetTitle(string title);
    }

    /// <summary>The menu the device hands to OnCreateOptionsMenu.</summary>
    public sealed class Menu : IMenu
    {
        public List<MenuItem> Items { get; } = new List<MenuItem>();

        /// <summary>
        /// The groupId and order arguments are ignored, so items stay in the order they were added;
        /// Android sorts menu items by their order value.
        /// </summary>
        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            MenuItem item = new MenuItem(itemId, title);
            Items.Add(item);
            return item;
        }

        public IMenuItem FindItem(int id) { return Items.Find(i => i.ItemId == id); }
    }

    public sealed class MenuItem : IMenuItem
    {
        internal MenuItem(int itemId, string title) { ItemId = itemId; Title = title; }
        public int ItemId { get; }
        public string Title { get; private set; }
        public IMenuItem SetTitle(string title) { Title = title; return this; }
    }
}
