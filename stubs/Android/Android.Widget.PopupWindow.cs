// Stand-in for Android.Widget.PopupWindow: keeps where it was shown, measures and lays out its content, and is dismissed by a touch outside it (Host.TouchOutsidePopups) when outside-touchable.
using System.Collections.Generic;
using Android.Graphics.Drawables;
using Android.Views;
using static Android.Views.View;

namespace Android.Widget
{
    public partial class PopupWindow : Java.Lang.Object
    {
        public virtual View ContentView { get; set; }
        public virtual bool Focusable { get; set; }
        public virtual bool OutsideTouchable { get; set; }
        public virtual int Width { get; set; }
        public virtual int Height { get; set; }
        public virtual bool IsShowing { get; private set; }
        public Drawable Background { get; private set; }
        public int X { get; private set; }
        public int Y { get; private set; }

        public virtual void SetBackgroundDrawable(Drawable background) => Background = background;

        /// <summary>Shows the content at (x, y) px of the parent's window, measured by Width/Height (exact, or wrapping within the parent).</summary>
        public virtual void ShowAtLocation(View parent, GravityFlags gravity, int x, int y)
        {
            if (IsShowing || ContentView == null) return;
            X = x; Y = y;
            IsShowing = true;
            lock (Stubs.Host.PopupWindows) Stubs.Host.PopupWindows.Add(this);
            ContentView.Measure(Spec(Width, parent.Width), Spec(Height, parent.Height));
            ContentView.Layout(0, 0, ContentView.MeasuredWidth, ContentView.MeasuredHeight);
        }

        static int Spec(int size, int parentSize) => size >= 0 ? MeasureSpec.MakeMeasureSpec(size, MeasureSpecMode.Exactly)
            : MeasureSpec.MakeMeasureSpec(parentSize, size == ViewGroup.LayoutParams.MatchParent ? MeasureSpecMode.Exactly : MeasureSpecMode.AtMost);

        public virtual void Dismiss()
        {
            if (!IsShowing) return;
            IsShowing = false;
            lock (Stubs.Host.PopupWindows) Stubs.Host.PopupWindows.Remove(this);
        }

        internal bool Contains(int x, int y) => x >= X && y >= Y && x < X + ContentView.Width && y < Y + ContentView.Height;
    }
}

namespace Stubs
{
    public static partial class Host
    {
        /// <summary>The popup windows showing, in the order they were shown.</summary>
        public static readonly List<Android.Widget.PopupWindow> PopupWindows = new List<Android.Widget.PopupWindow>();

        /// <summary>The user touches the window at (x, y) px: every showing, outside-touchable popup window not under the touch is dismissed.</summary>
        public static void TouchOutsidePopups(int x, int y) => RunOnMain(() =>
        {
            Android.Widget.PopupWindow[] showing;
            lock (PopupWindows) showing = PopupWindows.ToArray();
            foreach (var window in showing)
                if (window.IsShowing && window.OutsideTouchable && !window.Contains(x, y)) window.Dismiss();
        });
    }
}
