/*
 * Customises the Android control of NormalPicker views. It gives the control a transparent
 * GradientDrawable background with a zero-width light gray stroke, turns off keyboard suggestions
 * and sets the no-extract-UI keyboard flag.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Core.Content;
using TelroVel.Droid.CustomRenderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(TelroVel.CustomControls.NormalPicker), typeof(NormalPickrRenderer))]
namespace TelroVel.Droid.CustomRenderers
{
    public class NormalPickrRenderer : PickerRenderer
    {

        public NormalPickrRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                // The flag is cast to ImeAction because ImeOptions holds both actions and flags in
                // one value. NoExtractUi stops the keyboard from switching to its full-screen
                // editing view.
                Control.ImeOptions = (ImeAction)ImeFlags.NoExtractUi;

                var shape = new GradientDrawable();
                shape.SetColor(Android.Graphics.Color.Transparent.ToArgb());
                shape.SetStroke(0, Android.Graphics.Color.LightGray);
                Control.SetBackground(shape);

                Control.SetRawInputType(InputTypes.TextFlagNoSuggestions);
            }
        }
    }
}
