/*
 * Customises every Xamarin.Forms Entry on Android. It sets a Done keyboard action, a transparent
 * background, vertically centred text and no keyboard suggestions. When the entry is a
 * CustomEntry, its AutoFillHint value also tells the Android autofill framework whether the field
 * holds a username, a password or nothing to fill.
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
using TelroVel.CustomControls;
using TelroVel.Droid.CustomRenderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Entry), typeof(CustomEntryRenderer))]

namespace TelroVel.Droid.CustomRenderers
{
    public class CustomEntryRenderer : EntryRenderer
    {

        public CustomEntryRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            // With no native control there is nothing to style, so the method returns before
            // touching autofill.
            if (Control == null)
            {
                return;
            }
            else
            {
                Control.ImeOptions = ImeAction.Done;

                var shape = new GradientDrawable();
                shape.SetColor(Android.Graphics.Color.Transparent.ToArgb());
                Control.SetBackground(shape);

                // Without this, the text may sit off-centre vertically inside the transparent box.
                Control.Gravity = GravityFlags.CenterVertical;

                Control.SetRawInputType(InputTypes.TextFlagNoSuggestions);

                // A plain Entry keeps the platform's autofill defaults; only a CustomEntry sets
                // hints.
                if (e.NewElement is CustomEntry customEntry)
                {
                    switch (customEntry.AutoFillHint)
                    {
                        // Password and Username both opt the view into autofill and pass the
                        // matching standard hint string, so an autofill service can offer stored
                        // credentials.
                        case CustomEntry.CustomEntryAutofillHint.Password:
                            Control.ImportantForAutofill = ImportantForAutofill.Yes;
                            Control.SetAutofillHints("password");
                            break;
                        case CustomEntry.CustomEntryAutofillHint.Username:
                            Control.ImportantForAutofill = ImportantForAutofill.Yes;
                            Control.SetAutofillHints("username");
                            break;
                        // None, and any value not listed, opts the view out of autofill. It also
                        // clears hints by passing a null array; the cast gives that null the
                        // string array type.
                        case CustomEntry.CustomEntryAutofillHint.None:
                        default:
                            Control.ImportantForAutofill = ImportantForAutofill.No;
                            Control.SetAutofillHints((string[])null);
                            break;
                    }
                }
            }
        }
    }


}
