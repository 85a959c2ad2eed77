/*
 * A Xamarin.Forms platform effect, exported under the resolution group shown, that turns off
 * Android's automatic all-caps text on the button it is attached to.
 */
using System;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ResolutionGroupName("TelroVel")]
[assembly: ExportEffect(typeof(TelroVel.Droid.Effects.ButtonNoAllCapsEffect), nameof(TelroVel.Droid.Effects.ButtonNoAllCapsEffect))]
namespace TelroVel.Droid.Effects
{
    public class ButtonNoAllCapsEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
           
            // If the control is not an Android Button, the cast yields null and the call throws;
            // the empty catch absorbs this, so the effect leaves such controls untouched.
            try
            {
                (Control as Android.Widget.Button).SetAllCaps(false);
            }
            catch (Exception)
            {
            }
        }

        protected override void OnDetached()
        {
        }

        protected override void OnElementPropertyChanged(System.ComponentModel.PropertyChangedEventArgs args)
        {
            base.OnElementPropertyChanged(args);
        }
    }
}
