/*
 * Removes the background from one LinearLayout nested inside the Android search view of every
 * Xamarin.Forms SearchBar. It reaches that layout by fixed child positions: the first child, then
 * that child's third child, then that child's second child.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using TelroVel.Droid.CustomRenderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(SearchBar), typeof(CustomSearchBarRenderer))]
namespace TelroVel.Droid.CustomRenderers
{
    public class CustomSearchBarRenderer : SearchBarRenderer
    {
        public CustomSearchBarRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<SearchBar> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                (((Control.GetChildAt(0) as LinearLayout).GetChildAt(2) as LinearLayout).GetChildAt(1) as LinearLayout).Background = null;
            }
        }
    }
}
