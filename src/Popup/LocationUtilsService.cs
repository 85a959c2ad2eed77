/*
 * Reports where a Forms element's native view sits in its window, with coordinates converted by
 * FromPlatformPixels, for callers that resolve it as ILocationUtilsService.
 */
using System;
using TelroVel.CustomControls.Popup;
using Xamarin.Forms;
using Android.Content;
using TelroVel.Droid.Gestures;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.Dependency(typeof(TelroVel.Droid.Popup.LocationUtilsService))]
namespace TelroVel.Droid.Popup
{
    public class LocationUtilsService : ILocationUtilsService
    {
        private static NativeResourceProvider nativeResourceProvider = new NativeResourceProvider();


        public Point? TryGetElementLocationInWindow(VisualElement element)
        {
            if (element == null)
            {
                return null;
            }

            var renderer = Platform.GetRenderer(element);
            var androidView = renderer?.View;
            // Returns null for a null element or for one that has no rendered native view yet.
            if (androidView == null)
            {
                return null;
            }

            var location = new int[2];
            // Fills the array with the view's top-left x and y in window pixels.
            androidView.GetLocationInWindow(location);

            var x = nativeResourceProvider.FromPlatformPixels(location[0]);
            var y = nativeResourceProvider.FromPlatformPixels(location[1]);

            return new Point(x, y);
        }
    }
}
