// Stand-in for Mono.Android's Context, Activity, Application, Service, View and widget class hierarchy (members live in partial files).
using System;
using System.Collections.Generic;

namespace Android.Content
{
    public abstract partial class Context : Java.Lang.Object { }
    public partial class ContextWrapper : Context { public ContextWrapper() { } }
    public partial class Intent : Java.Lang.Object { }
}

namespace Android.App
{
    public partial class Activity : Android.Views.ContextThemeWrapper { }
    public partial class Application : Android.Content.ContextWrapper { }
    public abstract partial class Service : Android.Content.ContextWrapper { }
}

namespace Android.Views
{
    public partial class ContextThemeWrapper : Android.Content.ContextWrapper { }

    public partial class View : Java.Lang.Object
    {
        public const int NoId = -1;
        public View(Android.Content.Context context) { Context = context; }
        public Android.Content.Context Context { get; }
        public virtual int Id { get; set; } = NoId;
        public IViewParent Parent { get; internal set; }
        public virtual ViewGroup.LayoutParams LayoutParameters { get; set; }
        /// <summary>The view left the window: its parent, or an ancestor, was removed.</summary>
        internal virtual void Detach() { }
    }

    public partial interface IViewParent : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable { }

    public abstract partial class ViewGroup : View, IViewParent
    {
        readonly List<View> children = new List<View>();
        protected ViewGroup(Android.Content.Context context) : base(context) { }
        public int ChildCount => children.Count;
        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
        public virtual void AddView(View child) => AddView(child, -1);
        /// <summary>
        /// Unlike Android, a child added without layout params keeps LayoutParameters null here,
        /// because no default params are generated. An index past ChildCount makes Insert throw
        /// ArgumentOutOfRangeException, where Android throws IndexOutOfBoundsException.
        /// </summary>
        public virtual void AddView(View child, int index)
        {
            if (child.Parent != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent.");
            if (index < 0) children.Add(child); else children.Insert(index, child);
            child.Parent = this;
            OnChildAdded(child);
        }
        public virtual void RemoveView(View child) { if (children.Remove(child)) { child.Parent = null; child.Detach(); } }
        internal override void Detach() { foreach (var c in children) c.Detach(); }
        /// <summary>
        /// Children lose their parent here but, unlike RemoveView, get no Detach call. Android
        /// dispatches the detach from the window for removed children either way.
        /// </summary>
        public virtual void RemoveAllViews() { foreach (var c in children) c.Parent = null; children.Clear(); }
        partial void OnChildAdded(View child);

        public partial class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }
        public partial class MarginLayoutParams : LayoutParams { public MarginLayoutParams(int width, int height) : base(width, height) { } }
    }
}

namespace Android.Widget
{
    public partial class FrameLayout : Android.Views.ViewGroup { public FrameLayout(Android.Content.Context context) : base(context) { } }
    public partial class LinearLayout : Android.Views.ViewGroup { public LinearLayout(Android.Content.Context context) : base(context) { } }
    public partial class RelativeLayout : Android.Views.ViewGroup { public RelativeLayout(Android.Content.Context context) : base(context) { } }
    public partial class TextView : Android.Views.View { public TextView(Android.Content.Context context) : base(context) { } }
    public partial class EditText : TextView { public EditText(Android.Content.Context context) : base(context) { } }
    public partial class Button : TextView { public Button(Android.Content.Context context) : base(context) { } }
    public partial class ImageView : Android.Views.View { public ImageView(Android.Content.Context context) : base(context) { } }
}

namespace AndroidX.Lifecycle { public partial interface ILifecycleOwner : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable { } }
namespace AndroidX.Fragment.App { public partial class FragmentActivity : Android.App.Activity, AndroidX.Lifecycle.ILifecycleOwner { } }
namespace AndroidX.AppCompat.App { public partial class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity { } }
namespace Xamarin.Forms.Platform.Android
{
    public partial class FormsAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity { }
    public partial class FormsViewGroup : global::Android.Views.ViewGroup { public FormsViewGroup(global::Android.Content.Context context) : base(context) { } }
}
