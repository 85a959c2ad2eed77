// Stand-in for Xamarin.Forms.Platform.Android.ContextExtensions: dp <-> px by the display density of the context's resources.
using Android.Content;

namespace Xamarin.Forms.Platform.Android
{
    public static partial class ContextExtensions
    {
        public static float ToPixels(this Context self, double dp) => (float)(dp * self.Resources.DisplayMetrics.Density);
        public static double FromPixels(this Context self, double pixels) => pixels / self.Resources.DisplayMetrics.Density;
    }
}
