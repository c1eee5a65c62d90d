// Stand-in for Android.Views as the head calls it: the activity's Window (flags, status bar colour),
// views with ids, and menu items (the toolbar's up button).
using System;

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags
    {
        TranslucentStatus = 0x04000000,
        DrawsSystemBarBackgrounds = unchecked((int)0x80000000),
    }

    // The activity's window: its flags and system bar colour are kept as values (nothing is drawn).
    public class Window : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; private set; }

        public Android.Graphics.Color StatusBarColor { get; private set; }

        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;

        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;

        public void SetStatusBarColor(Android.Graphics.Color color) => StatusBarColor = color;
    }

    public class View : Java.Lang.Object
    {
        public int Id { get; set; } = -1;
    }

    public interface IMenuItem
    {
        int ItemId { get; }
    }

    // A menu item the phone hands to OnOptionsItemSelected (e.g. the toolbar's up button, android.R.id.home).
    internal sealed class MenuItemStandIn : Java.Lang.Object, IMenuItem
    {
        public MenuItemStandIn(int itemId) { ItemId = itemId; }
        public int ItemId { get; }
    }
}
