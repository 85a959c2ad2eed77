/*
 * Customises every Xamarin.Forms Editor on Android. Once the native control exists, it sets the
 * keyboard action to Done, replaces the default background with a transparent GradientDrawable and
 * turns off keyboard suggestions.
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
using TelroVel;
using TelroVel.Droid.CustomRenderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Editor), typeof(CustomEditorRenderer))]
namespace TelroVel.Droid.CustomRenderers
{
    public class CustomEditorRenderer : EditorRenderer
    {

        public CustomEditorRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);

            // Styling runs only when a native control is present.
            if (Control != null)
            {
                Control.ImeOptions = ImeAction.Done;

                var shape = new GradientDrawable();
                shape.SetColor(Android.Graphics.Color.Transparent.ToArgb());
                Control.SetBackground(shape);

                // This replaces the whole input type with only the no-suggestions flag and leaves
                // the rest of the TextView's state unchanged.
                Control.SetRawInputType(InputTypes.TextFlagNoSuggestions);
            }
        }
    }
}
