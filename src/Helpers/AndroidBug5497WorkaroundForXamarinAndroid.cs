using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Widget;

namespace TelroVel.Droid.Helpers
{
    /// <summary>
    /// Android bug 5497: with a full-screen window AdjustResize does not resize the content when the
    /// keyboard shows, so the content's child is sized to the visible frame on every layout.
    /// </summary>
    public class AndroidBug5497WorkaroundForXamarinAndroid
    {
        private readonly View childOfContent;
        private int usableHeightPrevious;

        public static void assistActivity(Activity activity)
        {
            new AndroidBug5497WorkaroundForXamarinAndroid(activity);
        }

        private AndroidBug5497WorkaroundForXamarinAndroid(Activity activity)
        {
            var content = (FrameLayout)activity.FindViewById(Android.Resource.Id.Content);
            childOfContent = content.GetChildAt(0);
            childOfContent.ViewTreeObserver.GlobalLayout += (sender, e) => PossiblyResizeChildOfContent();
        }

        private void PossiblyResizeChildOfContent()
        {
            var r = new Rect();
            childOfContent.GetWindowVisibleDisplayFrame(r);
            int usableHeightNow = r.Bottom - r.Top;
            if (usableHeightNow != usableHeightPrevious)
            {
                // Setting the layout parameters again makes the view lay out with the new height.
                var layoutParams = childOfContent.LayoutParameters;
                layoutParams.Height = usableHeightNow;
                childOfContent.LayoutParameters = layoutParams;
                usableHeightPrevious = usableHeightNow;
            }
        }
    }
}
