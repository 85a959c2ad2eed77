/*
 * Implements IPopup on Android, registered as a Xamarin.Forms dependency, by hosting a Forms View
 * inside an IGPopupWindow through an IGViewContainer. Setting IsOpen, View or PlacementTarget runs
 * UpdatePopup, which lazily builds the window and container and attaches the view with the
 * placement target or main page as owner. It then applies outside-touch closing, positions and
 * shows the window, and can play a fade-and-scale animation. Closing goes through the window's
 * IsDismissing event into Popup_IsDismissing, which animates out or dismisses directly. Placement
 * and offset changes only reposition a window that is already showing.
 */
using System;
using Android.Animation;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using Java.Lang;
using TelroVel.CustomControls.Popup;
using TelroVel.Droid.Gestures;
using Application = Android.App.Application;
using View = Xamarin.Forms.View;

[assembly: Xamarin.Forms.Dependency(typeof(TelroVel.Droid.Popup.IGPopup))]
namespace TelroVel.Droid.Popup
{
    public class IGPopup : IPopup
    {
        private View view;
        private View placementTarget;
        private PlacementMode placement = PlacementMode.Bottom;
        private bool isOpen;
        private HorizontalPlacement horizontalPlacement;
        private VerticalPlacement verticalPlacement;
        private double horizontalOffset = 4;
        private double verticalOffset = 4;
        private bool touchOutsideToClose = true;
        private bool focusable = true;

        private IGPopupWindow popup;
        private IGViewContainer popupChild;
        private NativeResourceProvider nativeResourceProvider;
        /// <summary>
        /// Direction of the last animation started, read by Animator_AnimationEnd to decide whether
        /// to dismiss.
        /// </summary>
        private bool isIn;

        public IGPopup()
        {
            nativeResourceProvider = new NativeResourceProvider();
        }

        public event EventHandler IsOpenChanged;

        public View View
        {
            get { return view; }
            set
            {
                if (view != value)
                {
                    view = value;
                    UpdatePopup();
                }
            }
        }

        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                if (isOpen != value)
                {
                    isOpen = value;
                    UpdatePopup();

                    IsOpenChanged?.Invoke(this, EventArgs.Empty);

                }
            }
        }

        public View PlacementTarget
        {
            get { return placementTarget; }
            set
            {
                if (placementTarget != value)
                {
                    placementTarget = value;
                    UpdatePopup();
                }
            }
        }

        public PlacementMode Placement
        {
            get { return placement; }
            set
            {
                if (placement != value)
                {
                    placement = value;
                    // Position-only properties skip UpdatePopup. They take effect at once only if
                    // the window is showing, and otherwise wait for the next UpdatePopupPosition
                    // call.
                    UpdatePopupPositionIfIsShowing();
                }
            }
        }

        public HorizontalPlacement HorizontalPlacement
        {
            get { return horizontalPlacement; }
            set
            {
                if (horizontalPlacement != value)
                {
                    horizontalPlacement = value;
                    UpdatePopupPositionIfIsShowing();
                }
            }
        }

        public VerticalPlacement VerticalPlacement
        {
            get { return verticalPlacement; }
            set
            {
                if (verticalPlacement != value)
                {
                    verticalPlacement = value;
                    UpdatePopupPositionIfIsShowing();
                }
            }
        }

        public double HorizontalOffset
        {
            get { return horizontalOffset; }
            set
            {
                if (horizontalOffset != value)
                {
                    horizontalOffset = value;
                    UpdatePopupPositionIfIsShowing();
                }
            }
        }

        public double VerticalOffset
        {
            get { return verticalOffset; }
            set
            {
                if (verticalOffset != value)
                {
                    verticalOffset = value;
                    UpdatePopupPositionIfIsShowing();
                }
            }
        }

        public double ActualWidth
        {
            get
            {
                // Size comes from the container's native pixels, converted with
                // FromPlatformPixels. NaN means the popup has never been opened with a view, since
                // the container is only created then.
                if (popupChild != null)
                {
                    return nativeResourceProvider.FromPlatformPixels(popupChild.Width);
                }

                return double.NaN;
            }
        }
        public double ActualHeight
        {
            get
            {
                if (popupChild != null)
                {
                    return nativeResourceProvider.FromPlatformPixels(popupChild.Height);
                }

                return double.NaN;
            }
        }

        public PopupAnimationType AnimationType
        {
            get;

            set;
        }

        public bool TouchOutsideToClose
        {
            get
            {
                return touchOutsideToClose;
            }

            set
            {
                SetTouchOutsideToClose(value);
            }
        }

        public bool Focusable
        {
            get
            {
                return focusable;
            }

            set
            {
                focusable = value;
                if (popup != null)
                {
                    popup.Focusable = focusable;
                }
            }
        }        

        public Xamarin.Forms.Page GetParentPage()
        {
            // Without a placement target the popup is anchored to the main page. With one,
            // PopupUtils picks the current navigation page or the main page.
            if (placementTarget == null)
            {
                return Xamarin.Forms.Application.Current.MainPage;
            }

            return PopupUtils.GetCurrentNavigationPageOrMainPage();
        }

        private void SetTouchOutsideToClose(bool value)
        {
            // Only a change reaches the window, and only once the window exists. EnsurePopup does
            // not apply the setting, so the first UpdatePopup applies it through UpdateAutoClose.
            if (touchOutsideToClose != value)
            {
                this.touchOutsideToClose = value;
                this.UpdateAutoClose();
            }
        }

        private void UpdatePopup()
        {
            // Opening needs both IsOpen and a view. With IsOpen true but View null nothing is
            // shown, and the else branch closes any existing window.
            if (this.isOpen && this.view != null)
            {
                this.EnsurePopupChild();

                this.popupChild.View = this.view;
                // The owner becomes the view's Forms parent inside the container, falling back to
                // the main page when no placement target is set.
                this.popupChild.Owner = (global::Xamarin.Forms.Element)this.placementTarget ?? global::Xamarin.Forms.Application.Current.MainPage;

                // The auto-close flags are set before UpdatePopupPosition shows the window, so
                // they are in place when it appears.
                this.UpdateAutoClose();
                this.UpdatePopupPosition();

                if (this.AnimationType != PopupAnimationType.None)
                {
                    this.Animate(this.popupChild, true);
                }
            }
            else if (this.popupChild != null)
            {
                // Closing is routed through the window, so its IsDismissing handler,
                // Popup_IsDismissing, can animate out before the native dismiss.
                this.popup.DismissManually();
            }
        }

        private void EnsurePopup()
        {
            if (this.popup != null)
            {
                return;
            }

            // The window is created once and reused across opens. The key below comes from the
            // view present at this moment and is not updated when View changes later.
            this.popup = new IGPopupWindow();
            this.popup.Focusable = Focusable;

            popup.IsDismissing += Popup_IsDismissing;

            this.popup.Width = ViewGroup.LayoutParams.WrapContent;
            this.popup.Height = ViewGroup.LayoutParams.WrapContent;

            this.popup.SetBackgroundDrawable(new ColorDrawable(Android.Graphics.Color.Transparent));

            // A PopupContentView supplies its own PopupKey, which IGPopupWindow.Dismiss passes to
            // ModalPopupHelper.HidePopup; any other view uses ModalPopupHelper.AnyType.
            if (this.view is PopupContentView popupContentView)
            {
                this.popup.key = popupContentView.PopupKey;
            }
            else
            {
                this.popup.key = TelroVel.CustomControls.Modal.ModalPopupHelper.AnyType;
            }
        }

        private void Popup_IsDismissing(object sender, EventArgs e)
        {
            // This handler runs in two ways. If the window raises IsDismissing while still open,
            // clearing IsOpen re-enters UpdatePopup, which calls DismissManually and lands here
            // again with IsOpen false. That second pass does the actual close.
            if (this.IsOpen)
            {
                this.IsOpen = false;
            }
            else
            {
                // Animate with false dismisses in Animator_AnimationEnd after the 250 ms
                // animation. Without animation the window closes at once.
                if (this.AnimationType != PopupAnimationType.None)
                {
                    this.Animate(this.popupChild, false);
                }
                else
                {
                    this.DismissPopup();
                }

            }
        }

        private void EnsurePopupChild()
        {
            if (this.popupChild == null)
            {
                this.EnsurePopup();
                this.popupChild = new IGViewContainer();
                this.popup.ContentView = this.popupChild;
            }
        }

        private void UpdatePopupPositionIfIsShowing()
        {
            if (this.popup != null && this.popup.IsShowing)
            {
                this.UpdatePopupPosition();
            }
        }

        public void UpdatePopupPosition()
        {
            if (this.popup == null)
            {
                return;
            }
            // A null rectangle from PopupUtils.TryGetPopupRect leaves the window untouched, so it
            // stays hidden if it was not yet shown.
            var popupRectOrNull = PopupUtils.TryGetPopupRect(this);
            if (popupRectOrNull != null)
            {
                var popupRect = (Xamarin.Forms.Rectangle)popupRectOrNull;
                var destX = (int)this.nativeResourceProvider.ToPlatformPixels(popupRect.X);
                var destY = (int)this.nativeResourceProvider.ToPlatformPixels(popupRect.Y);
                this.popup.Width = (int)this.nativeResourceProvider.ToPlatformPixels(popupRect.Size.Width);
                this.popup.Height = (int)this.nativeResourceProvider.ToPlatformPixels(popupRect.Size.Height);
                var nativePageView = Xamarin.Forms.Platform.Android.Platform.GetRenderer(GetParentPage()).View;
                // ShowAtLocation does nothing on a window that is already showing, so the window
                // is dismissed first. DismissCore bypasses the Dismiss override and the
                // IsDismissing event, so no close logic runs here.
                popup.DismissCore();
                this.popup.ShowAtLocation(nativePageView, GravityFlags.NoGravity, destX, destY);
            }
        }

        private void UpdateAutoClose()
        {
            if (this.popup != null)
            {
                // OutsideTouchable lets the platform report outside touches. The window's own
                // TouchOutsideToClose flag decides whether its Dismiss override acts on them.
                this.popup.OutsideTouchable = this.TouchOutsideToClose;
                this.popup.TouchOutsideToClose = this.TouchOutsideToClose;
            }
        }

        private void Animate(Android.Views.View viewToAnimate, bool isIn)
        {
            this.isIn = isIn;

            // Opening fades from 0 to 1 and scales from 0 to 1. Closing fades from 1 to 0 while
            // shrinking from 1 to 0.75.
            var startAlphaValue = isIn ? 0f : 1f;
            var endAlphaValue = isIn ? 1f : 0f;

            var startScaleValue = isIn ? 0f : 1f;
            var endScaleValue = isIn ? 1f : 0.75f;

            // Start values are set on the view directly because the holders below carry only end
            // values, and the animator starts from the current values.
            viewToAnimate.Alpha = startAlphaValue;
            viewToAnimate.ScaleX = startScaleValue;
            viewToAnimate.ScaleY = startScaleValue;

            var holderAlpha = PropertyValuesHolder.OfFloat("Alpha", endAlphaValue);
            var holderScaleX = PropertyValuesHolder.OfFloat("ScaleX", endScaleValue);
            var holderScaleY = PropertyValuesHolder.OfFloat("ScaleY", endScaleValue);

            ObjectAnimator animator = ObjectAnimator.OfPropertyValuesHolder(viewToAnimate, holderAlpha, holderScaleX, holderScaleY);

            animator.AnimationEnd += Animator_AnimationEnd;
            animator.SetDuration(250);
            animator.Start();
        }

        private void Animator_AnimationEnd(object sender, EventArgs e)
        {
            // Only closing animations dismiss. Because isIn is a single field, a later Animate
            // call made before this one ends decides which way this handler acts.
            var objectAnimator = sender as ObjectAnimator;
            objectAnimator.AnimationEnd -= Animator_AnimationEnd;
            if (!this.isIn) // Animation out going, dismiss popup
            {
                this.DismissPopup();
            }
        }

        private void DismissPopup()
        {
            // Clearing View first detaches and disposes the renderer, and clearing Owner then
            // finds no view to attach. DismissCore closes the native window without raising
            // IsDismissing again.
            this.popupChild.View = null;
            this.popupChild.Owner = null;
            this.popup.DismissCore();


        }
    }
}
