/*
 * Converts between Android pixels and device-independent units using the display density, and
 * reports the default label font family and size. NativeGestureRecognizer uses it for touch
 * coordinates.
 */
using Android.App;
using TelroVel.Gestures;
using Android.Widget;

[assembly: Xamarin.Forms.Dependency(typeof(TelroVel.Droid.Gestures.NativeResourceProvider))]
namespace TelroVel.Droid.Gestures
{
    public class NativeResourceProvider : INativeResourceProvider
    {
        private static string DefaultFontFamily = "sans-serif";

        public NativeResourceProvider()
        {
        }

        public string GetDefaultLabelFontFamilyName() { return DefaultFontFamily; }

        public double GetDefaultLabelFontSize()
        {
            // The size is a new TextView's default text size in pixels divided by the density; for
            // example, 42 px at density 3 gives 14.
            using (var textView = new TextView(Android.App.Application.Context))
            {
                var pixelsPerDip = Application.Context.Resources.DisplayMetrics.Density;
                return textView.TextSize / pixelsPerDip;
            }
        }

        public double ToPlatformPixels(double dip)
        {
            float density = Application.Context.Resources.DisplayMetrics.Density;
            return dip * density;
        }

        /// <summary>
        /// Inverse of ToPlatformPixels: 300 px at density 2 gives 150.
        /// </summary>
        public double FromPlatformPixels(double px)
        {
            float density = Application.Context.Resources.DisplayMetrics.Density;

            return px / density;
        }
    }
}
