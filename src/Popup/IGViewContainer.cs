/*
 * Hosts a Xamarin.Forms View inside a native Android view group so it can be placed in a popup
 * window. Setting View or Owner tears down the current renderer and builds a new one once both are
 * present. OnMeasure and OnLayout then turn Android measure specs and layout bounds into Forms
 * Measure and Layout calls on the rendered element, converting between pixels and
 * device-independent units. Without a renderer, both fall back to the base group.
 */
using System;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Java.Interop;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Rectangle = Xamarin.Forms.Rectangle;
using View = Xamarin.Forms.View;
using Application = Android.App.Application;

namespace TelroVel.Droid.Popup
{
    public class IGViewContainer : global::Xamarin.Forms.Platform.Android.FormsViewGroup
    {
        /// <summary>
        /// Set only while both View and Owner are non-null. When it is null, OnMeasure and OnLayout
        /// defer to the base class.
        /// </summary>
        public global::Xamarin.Forms.Platform.Android.IVisualElementRenderer renderer;
        /// <summary>
        /// The Forms element's InvalidateMeasure, found by reflection when the renderer is created
        /// and cleared along with it.
        /// </summary>
        public MethodInfo invalidateMeasureMethod;
        private View view;
        private Element owner;

        public IGViewContainer(View view, Element parent) : base(Application.Context)
        {
            View = view;
            Owner = parent;
        }

        
        public IGViewContainer(): base(Application.Context)
        {
        }

        public event EventHandler SizeChanged;

        public View View
        {
            get { return view; }
            set
            {
                if (view != value)
                {
                    // Any change rebuilds the content: the old renderer is removed and disposed
                    // before the new view is attached.
                    DetachInnerView();

                    view = value;

                    AttachInnerView();
                }
            }
        }

        public Element Owner
        {
            get { return owner; }
            set
            {
                if (owner != value)
                {
                    DetachInnerView();

                    this.owner = value;

                    AttachInnerView();
                }
            }
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            if (renderer != null)
            {
                var width = right - left;
                var height = bottom - top;

                // Pixel bounds are converted to device-independent units. For example, a layout
                // 600 pixels wide at density 2 lays the element out 300 wide at origin 0,0.
                var widthInDP = Context.FromPixels(width);
                var heightInDP = Context.FromPixels(height);

                var rectangle = new Rectangle(0, 0, widthInDP, heightInDP);

                renderer.Element.Layout(rectangle);
                renderer.UpdateLayout();
            }
            else
            {
                base.OnLayout(changed, left, top, right, bottom);
            }
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            if (renderer != null)
            {
                double widthSize = MeasureSpec.GetSize(widthMeasureSpec);
                double heightSize = MeasureSpec.GetSize(heightMeasureSpec);

                MeasureSpecMode widthMode = MeasureSpec.GetMode(widthMeasureSpec);
                MeasureSpecMode heightMode = MeasureSpec.GetMode(heightMeasureSpec);                    

                // The element's measurement is invalidated on every measure pass, so the Measure
                // calls below recompute it.
                this.invalidateMeasureMethod.Invoke(renderer.Element, new object[0]);

                int width = GetWidthRequest(widthSize);
                int height = GetHeightRequest(heightSize);

                int finalWidth;
                // Exactly uses the parent's size, AtMost caps the content's request, and
                // Unspecified uses the request as it is. For example, a 320-pixel request under
                // AtMost 500 gives 320, and under AtMost 200 gives 200.
                if (widthMode == MeasureSpecMode.Exactly)
                {
                    finalWidth = (int)widthSize;
                }
                else if (widthMode == MeasureSpecMode.AtMost)
                {
                    finalWidth = Math.Min(width, (int)widthSize);
                }
                else
                {
                    finalWidth = width;
                }

                int finalHeight;
                if (heightMode == MeasureSpecMode.Exactly)
                {
                    finalHeight = (int)heightSize;
                }
                else if (heightMode == MeasureSpecMode.AtMost)
                {
                    finalHeight = Math.Min(height, (int)heightSize);
                }
                else
                {
                    finalHeight = height;
                }

                SetMeasuredDimension(finalWidth, finalHeight);
            }
            else
            {
                base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
            }
        }

        private int GetHeightRequest(double heightSize)
        {
            // A value of -1 means there is no explicit HeightRequest, so the element is measured
            // with unlimited width and the available height. A spec size of 0 is treated as
            // unlimited.
            if (renderer.Element.HeightRequest == -1)
            {
                if (heightSize == 0)
                {
                    heightSize = Double.PositiveInfinity;
                }

                var measure = renderer.Element.Measure(Double.PositiveInfinity, this.Context.FromPixels(heightSize), Xamarin.Forms.MeasureFlags.IncludeMargins);
                return (int)this.Context.ToPixels(measure.Request.Height);
            }

            // With an explicit request, the element's current laid-out Height is used rather than
            // the request itself.
            return (int)this.Context.ToPixels(renderer.Element.Height);
        }

        private int GetWidthRequest(double widthSize)
        {
            if (renderer.Element.WidthRequest == -1)
            {
                if (widthSize == 0)
                {
                    widthSize = Double.PositiveInfinity;
                }
                // This mirrors the height case: width is limited by the spec, height is left
                // unlimited, and margins are included.
                var w =
                    renderer.Element.Measure(this.Context.FromPixels(widthSize),
                            Double.PositiveInfinity, Xamarin.Forms.MeasureFlags.IncludeMargins)
                        .Request.Width;
                return (int)this.Context.ToPixels(w);
            }

            return (int)this.Context.ToPixels(renderer.Element.Width);
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
            SizeChanged?.Invoke(this, EventArgs.Empty);
        }

        private void DetachInnerView()
        {
            if(view != null)
            {
                // The view's Forms parent is cleared before the renderer is disposed, undoing what
                // AttachInnerView set.
                this.view.Parent = null;
            }

            if (renderer != null)
            {
                this.RemoveView(renderer.View);
                renderer.Dispose();
                this.invalidateMeasureMethod = null;
                renderer = null;
            }
        }

        /// <summary>
        /// A renderer is made only when both view and owner are set; either one null leaves the
        /// container empty. The owner becomes the view's Forms parent, so the view inherits its
        /// binding context and resources.
        /// </summary>
        private void AttachInnerView()
        {
            if (view == null || owner == null)
            {
                return;
            }

            this.view.Parent = owner;
            this.renderer = Platform.CreateRendererWithContext(view, Application.Context);

            // The method is looked up on the concrete element type with public and non-public
            // flags, matching an instance method that takes no parameters.
            this.invalidateMeasureMethod = this.renderer.Element.GetType().GetMethod("InvalidateMeasure", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, new Type[0], new ParameterModifier[0]);
            this.AddView(renderer.View);
        }
    }
}
