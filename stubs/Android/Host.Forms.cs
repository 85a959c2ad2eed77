// Stand-in for the device's screen width and the window content each activity shows (what Xamarin.Forms renders into).
using System.Runtime.CompilerServices;

namespace Stubs
{
    public static partial class Host
    {
        static readonly ConditionalWeakTable<Android.App.Activity, Android.Views.View> contentViews = new ConditionalWeakTable<Android.App.Activity, Android.Views.View>();

        public static int WidthPixels { get; set; } = 1080;

        /// <summary>The root view of the activity's window content, or null before it shows any.</summary>
        public static Android.Views.View ContentView(Android.App.Activity activity) => contentViews.TryGetValue(activity, out var view) ? view : null;

        public static void SetContentView(Android.App.Activity activity, Android.Views.View view) => contentViews.AddOrUpdate(activity, view);
    }
}
