/*
 * Tints TintedImage views on Android by putting a SrcIn colour filter on the native ImageView.
 * This paints every non-transparent pixel of the image in TintColor while keeping its alpha. The
 * filter is applied when the element is attached and again when TintColor or Source changes. A
 * Transparent TintColor removes any existing filter.
 */
using Android.Content;
using Android.Graphics;
using TelroVel.CustomControls;
using TelroVel.Droid.CustomRenderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ImageView = Android.Widget.ImageView;
using System.ComponentModel;
using System;

[assembly: ExportRenderer(typeof(TintedImage), typeof(TintedImageRenderer))]
namespace TelroVel.Droid.CustomRenderers
{
    public class TintedImageRenderer : ImageRenderer
    {
        public TintedImageRenderer(Context context) : base(context)
        {
        }

        public static new void Init() { }

        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            base.OnElementChanged(e);
            SetTint();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Reapplying after a Source change keeps a newly loaded image tinted.
            if (e.PropertyName == TintedImage.TintColorProperty.PropertyName || e.PropertyName == Image.SourceProperty.PropertyName)
            {
                SetTint();
            }
        }
        private void SetTint()
        {
            // Tinting needs both the element and the native view, so the method returns if either
            // is missing.
            if (Control == null || Element == null)
            {
                return;
            }

            // Transparent is treated as "no tint". The filter is cleared instead, because a
            // transparent SrcIn filter would make the whole image invisible.
            if (((TintedImage)Element).TintColor.Equals(Xamarin.Forms.Color.Transparent))
            {
                if (Control.ColorFilter != null)
                {
                    Control.ClearColorFilter();
                }
            }
            else
            {
                // SrcIn keeps the tint colour only where the image has alpha. An icon's shape
                // therefore stays, and all its colours become TintColor.
                var filter = new PorterDuffColorFilter(((TintedImage)Element).TintColor.ToAndroid(), PorterDuff.Mode.SrcIn);
                Control.SetColorFilter(filter);
            }
        }
    }
}
