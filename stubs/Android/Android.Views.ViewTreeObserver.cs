// Stand-in for Mono.Android's window content frame (Activity.FindViewById, android.R.id.content), ViewTreeObserver's global layout and the window's visible frame (Rect) as the keyboard changes it.
using System;
using System.Runtime.CompilerServices;
using Android.Views;

namespace Android.Graphics
{
    public sealed partial class Rect : Java.Lang.Object
    {
        public int Left, Top, Right, Bottom;
    }
}

namespace Android.Views
{
    public sealed partial class ViewTreeObserver : Java.Lang.Object
    {
        public event EventHandler GlobalLayout;
        public void DispatchOnGlobalLayout() => GlobalLayout?.Invoke(this, EventArgs.Empty);
    }

    public partial class View
    {
        ViewTreeObserver treeObserver;

        // One observer for the whole tree, held by its root.
        public ViewTreeObserver ViewTreeObserver => RootView == this ? treeObserver ??= new ViewTreeObserver() : RootView.ViewTreeObserver;

        /// <summary>The part of the screen the window is visible in: below the status bar, above the keyboard.</summary>
        public void GetWindowVisibleDisplayFrame(Android.Graphics.Rect outRect)
        {
            outRect.Left = 0;
            outRect.Top = Stubs.Host.StatusBarPixels;
            outRect.Right = Stubs.Host.WidthPixels;
            outRect.Bottom = Stubs.Host.HeightPixels - Stubs.Host.KeyboardHeight;
        }
    }
}

namespace Android.App
{
    public partial class Activity
    {
        public virtual View FindViewById(int id) => Stubs.Host.ContentFrame(this).FindViewById<View>(id);
    }
}

namespace Android
{
    public sealed partial class Resource
    {
        public sealed partial class Id : Java.Lang.Object { public const int Content = 16908290; }
    }
}

namespace Stubs
{
    public static partial class Host
    {
        static readonly ConditionalWeakTable<Android.App.Activity, Android.Widget.FrameLayout> contentFrames = new ConditionalWeakTable<Android.App.Activity, Android.Widget.FrameLayout>();

        /// <summary>Height in pixels of the soft keyboard on screen (0: hidden).</summary>
        public static int KeyboardHeight { get; private set; }

        /// <summary>The window's content frame (android.R.id.content) holding the view the activity set.</summary>
        internal static Android.Widget.FrameLayout ContentFrame(Android.App.Activity activity)
        {
            var frame = contentFrames.GetValue(activity, a => new Android.Widget.FrameLayout(a) { Id = Android.Resource.Id.Content });
            var view = ContentView(activity);
            if (view != null && view.Parent != frame)
            {
                frame.RemoveAllViews();
                view.LayoutParameters ??= new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
                frame.AddView(view);
            }
            return frame;
        }

        /// <summary>Shows (height > 0) or hides the soft keyboard over the activity's window, which lays it out again.</summary>
        public static void ShowKeyboard(Android.App.Activity activity, int heightPixels)
        {
            KeyboardHeight = heightPixels;
            RunOnMain(() => ContentFrame(activity).ViewTreeObserver.DispatchOnGlobalLayout());
        }
    }
}
