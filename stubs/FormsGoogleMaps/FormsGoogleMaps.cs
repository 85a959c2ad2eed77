// Stand-in for Xamarin.Forms.GoogleMaps' Android init: keeps the activity it was initialised with (no maps).
namespace Xamarin.Forms.GoogleMaps.Android
{
    public class PlatformConfig { }
}

namespace Xamarin
{
    public static class FormsGoogleMaps
    {
        public static global::Android.App.Activity Activity { get; private set; }

        public static void Init(global::Android.App.Activity activity, global::Android.OS.Bundle bundle, Xamarin.Forms.GoogleMaps.Android.PlatformConfig config = null) =>
            Activity = activity;
    }
}
