// Stand-in for AndroidX.Fragment (Fragment, FragmentActivity.SupportFragmentManager, FragmentManager, FragmentTransaction, FragmentContainerView) and AndroidX.ConstraintLayout: committed transactions run on the main looper and put the fragment's view into its container.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;

namespace AndroidX.Fragment.App
{
    public partial class Fragment : Java.Lang.Object, AndroidX.Lifecycle.ILifecycleOwner
    {
        public Fragment() { }
        public FragmentActivity Activity { get; internal set; }
        public virtual Context Context => Activity;
        public virtual View View { get; internal set; }
        public Android.Content.Res.Resources Resources => RequireContext().Resources;
        public Context RequireContext() => Context ?? throw new Java.Lang.IllegalStateException($"Fragment {this} not attached to a context.");
        public FragmentActivity RequireActivity() => Activity ?? throw new Java.Lang.IllegalStateException($"Fragment {this} not attached to an activity.");

        /// <summary>The fragment stands for the lifecycle of its own view while it has one.</summary>
        public virtual AndroidX.Lifecycle.ILifecycleOwner ViewLifecycleOwner =>
            View != null ? this : throw new Java.Lang.IllegalStateException("Can't access the Fragment View's LifecycleOwner when getView() is null");

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
        public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }
    }

    public partial class FragmentActivity
    {
        FragmentManager supportFragmentManager;
        public virtual FragmentManager SupportFragmentManager => supportFragmentManager ??= new FragmentManager(this);
    }

    public partial class FragmentContainerView : Android.Widget.FrameLayout
    {
        public FragmentContainerView(Context context) : base(context) { }
    }

    public partial class FragmentManager : Java.Lang.Object
    {
        readonly FragmentActivity activity;
        readonly List<Fragment> fragments = new List<Fragment>();
        int commits;
        internal FragmentManager(FragmentActivity activity) { this.activity = activity; }

        public virtual IList<Fragment> Fragments => fragments.ToList();
        public virtual FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        internal int Post(List<Action> ops)
        {
            new Handler(Looper.MainLooper).Post(() => ops.ForEach(op => op()));
            // The running count of commits is returned, unlike AndroidX, where Commit gives a
            // negative number unless the transaction was added to the back stack.
            return ++commits;
        }

        internal void AddFragment(int containerViewId, Fragment fragment)
        {
            var container = Stubs.Host.ContentView(activity)?.FindViewById<ViewGroup>(containerViewId)
                ?? throw new Java.Lang.IllegalStateException($"No view found for id 0x{containerViewId:x} for fragment {fragment}");
            fragments.Add(fragment);
            fragment.Activity = activity;
            // Only OnCreateView and OnViewCreated run, with a null saved state; AndroidX also
            // calls OnAttach, OnCreate and the later lifecycle callbacks such as OnStart and
            // OnResume.
            var view = fragment.OnCreateView(LayoutInflater.From(activity), container, null);
            if (view == null) return;
            fragment.View = view;
            container.AddView(view);
            fragment.OnViewCreated(view, null);
        }

        internal void RemoveFragment(Fragment fragment)
        {
            if (!fragments.Remove(fragment)) return;
            if (fragment.View?.Parent is ViewGroup container) container.RemoveView(fragment.View);
            fragment.View = null;
            fragment.Activity = null;
        }
    }

    public partial class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager manager;
        readonly List<Action> ops = new List<Action>();
        internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }

        public virtual FragmentTransaction Add(int containerViewId, Fragment fragment) { ops.Add(() => manager.AddFragment(containerViewId, fragment)); return this; }
        public virtual FragmentTransaction Remove(Fragment fragment) { ops.Add(() => manager.RemoveFragment(fragment)); return this; }
        public virtual int Commit() => manager.Post(ops);
    }
}

namespace AndroidX.ConstraintLayout.Widget
{
    public partial class ConstraintLayout : ViewGroup
    {
        public ConstraintLayout(Context context) : base(context) { }

        public new partial class LayoutParams : ViewGroup.MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams @params) : base(@params.Width, @params.Height)
            {
                DimensionRatio = (@params as LayoutParams)?.DimensionRatio;
            }

            public string DimensionRatio { get; set; }
        }
    }
}
