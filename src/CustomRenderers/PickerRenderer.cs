/*
 * Replaces the default Android renderer for every Xamarin.Forms Picker in the assembly, so the
 * native text field never shows a blinking cursor.
 */
using Android.Content;
using TelroVel.CustomControls;
using TelroVel.Droid.CustomRenderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Xamarin.Forms.Picker), typeof(TelroVel.Droid.CustomRenderers.PickerRenderer))]
namespace TelroVel.Droid.CustomRenderers
{
    public class PickerRenderer : Xamarin.Forms.Platform.Android.PickerRenderer
    {
        public PickerRenderer(Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);
            // Both guards skip the cursor change when there is no native control or no element, as
            // when the renderer is being detached.
            if (Control == null) return;

            if (Element == null) return;

            Control.SetCursorVisible(false);
        }
    }
}
