/*
 * Draws RBFrame views on Android using a private copy of the rounded_frame_dummy drawable. The
 * copy is recoloured with the element's background and border colours and given per-corner radii
 * from CornerRadiuses and CornerType. The background is rebuilt when an element is attached and on
 * every element property change, so any property edit reapplies colours and corners.
 */
using System.ComponentModel;
using Android.Content;
using Android.Graphics.Drawables;
using AndroidX.Core.Content;
using AndroidX.Core.Content.Resources;
using TelroVel.CustomControls;
using TelroVel.Droid.CustomRenderers;
using TelroVel.Droid.Gestures;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRendererAttribute(typeof(RBFrame), typeof(RBFrameRenderer))]

namespace TelroVel.Droid.CustomRenderers
{

    public class RBFrameRenderer : FrameRenderer
    {
        /// <summary>
        /// Converts the element's corner radii from Xamarin.Forms units to device pixels.
        /// </summary>
        private readonly NativeResourceProvider resourceProvider;

        public RBFrameRenderer(Context context) : base(context)
        {
            resourceProvider = new NativeResourceProvider();
        }


        protected override void OnElementChanged(ElementChangedEventArgs<Frame> e)
        {
            base.OnElementChanged(e);

            if (Element is RBFrame frameElement)
            {
                UpdateFrame(frameElement);
            }
        }
        /// <summary>
        /// This runs for every property, not just colour or corner ones, so each change allocates a
        /// fresh drawable.
        /// </summary>
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (Element is RBFrame frameElement)
            {
                UpdateFrame(frameElement);
            }
        }

        private void UpdateFrame(RBFrame frameElement)
        {
            // NewDrawable plus Mutate gives this view its own drawable state, so recolouring it
            // does not affect other users of the same resource. If the resource has no constant
            // state, background becomes null and the frame is left with no background.
            Drawable background = ContextCompat.GetDrawable(Context, Resource.Drawable.rounded_frame_dummy).GetConstantState()?.NewDrawable().Mutate();

            // Only a GradientDrawable is recoloured and rounded; any other drawable type is
            // applied unchanged.
            if (background is GradientDrawable shape)
            {
                shape.SetColor(frameElement.BackgroundColor.ToAndroid());
                // The border is a two-pixel stroke in the frame's BorderColor.
                shape.SetStroke(2, Element.BorderColor.ToAndroid());
                float radius1 = (float)resourceProvider.ToPlatformPixels(frameElement.CornerRadiuses.Radius1);
                float radius2 = (float)resourceProvider.ToPlatformPixels(frameElement.CornerRadiuses.Radius2);
                // This uniform radius is overwritten by SetCornerRadii below.
                shape.SetCornerRadius(1);
                float leftTopRadius = 0.0f;
                float leftBottomRadius = 0.0f;
                float rightTopRadius = 0.0f;
                float rightBottomRadius = 0.0f;
                // Regular puts Radius1 on all four corners. Horizontal puts Radius1 on the left
                // corners and Radius2 on the right. Vertical puts Radius1 on the bottom corners
                // and Radius2 on the top. Any other type leaves all four at zero, giving square
                // corners. For example, Horizontal with Radius1 of 10 and Radius2 of 0 rounds only
                // the left side.
                switch (frameElement.CornerType)
                {
                    case CornerRadiusType.Regular:
                        rightBottomRadius = radius1;
                        rightTopRadius = radius1;
                        leftTopRadius = radius1;
                        leftBottomRadius = radius1;
                        break;
                    case CornerRadiusType.Horizontal:
                        leftBottomRadius = leftTopRadius = radius1;
                        rightTopRadius = rightBottomRadius = radius2;
                        break;
                    case CornerRadiusType.Vertical:
                        leftBottomRadius = rightBottomRadius = radius1;
                        leftTopRadius = rightTopRadius = radius2;
                        break;
                }
                // SetCornerRadii takes eight values, an x and y radius per corner from top-left
                // clockwise; each corner gets its value twice so it is rounded evenly.
                float[] cornerRadii = { leftTopRadius, leftTopRadius, rightTopRadius, rightTopRadius, rightBottomRadius, rightBottomRadius, leftBottomRadius, leftBottomRadius };
                shape.SetCornerRadii(cornerRadii);
            }
            // This is assigned even when background is not a GradientDrawable or is null.
            this.Background = background;
        }
    }
}
