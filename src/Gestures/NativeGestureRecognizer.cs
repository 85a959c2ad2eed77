/*
 * Turns raw Android touch events on the native view behind a Xamarin.Forms view into touch down,
 * move and up callbacks, and into tap, double-tap and hold calls for shared code. Initialize
 * stores the view and hooks the Touch event of its renderer's native view, and it hooks again each
 * time the Renderer property changes. NativeView_Touch converts each pointer position from pixels
 * to device-independent units and raises the touch handlers. It then hands the event to a
 * GestureDetector built with a GestureListener for this instance. For a ScrollView, a per-gesture
 * decision on horizontal swiping chooses which moves are reported and whether the touch is left
 * unhandled for the scroll view.
 */
using System;
using TelroVel.Gestures;
using Xamarin.Forms;
using Android.Views;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.Dependency(typeof(TelroVel.Droid.Gestures.NativeGestureRecognizer))]
namespace TelroVel.Droid.Gestures
{
    public class NativeGestureRecognizer : INativeGestureRecognizer
    {
        private Xamarin.Forms.View view;
        private Android.Views.View nativeView;
        private GestureDetector gestureDetector;
        /// <summary>
        /// Compared against each changed property name to tell when the view's renderer has been
        /// replaced.
        /// </summary>
        private static string RendererName = "Renderer";
        private TouchManager.TapEventHandler TapHandler;
        private TouchManager.DoubleTapEventHandler DoubleTapHandler;
        private TouchManager.HoldEventHandler HoldHandler;
        private TouchManager.TouchDownEventHandler TouchDownHandler;
        private TouchManager.TouchMoveEventHandler TouchMovedHandler;
        private TouchManager.TouchUpEventHandler TouchUpHandler;
        private System.Windows.Input.ICommand TapCommand;
        private System.Windows.Input.ICommand HoldCommand;
        /// <summary>
        /// Initialize sets this to true only for a ScrollView, but the public setter can change it
        /// later.
        /// </summary>
        public bool IsSwipeEnabled { get; set; }
        private bool isSwiping;
        /// <summary>
        /// Position of the latest Down or PointerDown, in device-independent units, used as the
        /// origin for the swipe test.
        /// </summary>
        private Point firstTouch;
        /// <summary>
        /// Becomes true once a move has crossed the 5-unit horizontal threshold, after which
        /// isSwiping keeps its verdict until Up or Cancel.
        /// </summary>
        private bool isDecided;
        internal NativeResourceProvider resourceProvider = new NativeResourceProvider();

        public NativeGestureRecognizer()
        {
        }

        /// <summary>
        /// Must run before any gesture is reported, because it creates the detector that
        /// NativeView_Touch uses.
        /// </summary>
        public void Initialize(Xamarin.Forms.View view)
        {
            IsSwipeEnabled = view is ScrollView;
            this.view = view;

            // The renderer may not exist yet; in that case hooking waits until
            // View_PropertyChanged sees the Renderer change.
            var renderer = Platform.GetRenderer(view);
            if (renderer != null)
                OnRendererChanged(renderer);

            view.PropertyChanged += View_PropertyChanged;
            
            gestureDetector = new GestureDetector(Android.App.Application.Context, new GestureListener(this));
        }

        private void View_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(RendererName))
            {
                var renderer = Platform.GetRenderer(view);
                if (renderer != null)
                    OnRendererChanged(renderer);
            }
        }

        private void OnRendererChanged(object newRenderer)
        {
            if (newRenderer != null)
            {
                // Assumes every renderer passed in implements IVisualElementRenderer; any other
                // object would make this cast throw.
                var renderer = (IVisualElementRenderer)newRenderer;
                // The old native view is let go, so it no longer reports touches here.
                if (this.nativeView != null)
                    this.nativeView.Touch -= NativeView_Touch;
                this.nativeView = renderer.View;
                nativeView.Touch += NativeView_Touch;
            }
        }


        /// <summary>
        /// Handlers are multicast delegates: adding the same handler twice makes it run twice, and
        /// each removal takes off one copy.
        /// </summary>
        public void AddTapHandler(TouchManager.TapEventHandler handler)
        {
            TapHandler += handler;
        }

        public void SetTapCommand(System.Windows.Input.ICommand cmd)
        {
            TapCommand = cmd;
        }

        public System.Windows.Input.ICommand GetTapCommand() { return TapCommand; }

        public void SetHoldCommand(System.Windows.Input.ICommand cmd)
        {
            HoldCommand = cmd;
        }

        public System.Windows.Input.ICommand GetHoldCommand() { return HoldCommand;  }

        public void AddDoubleTapHandler(TouchManager.DoubleTapEventHandler handler)
        {
            DoubleTapHandler += handler;
        }

        public void RemoveTapHandler(TouchManager.TapEventHandler handler)
        {
            TapHandler -= handler;
        }

        public void RemoveDoubleTapHandler(TouchManager.DoubleTapEventHandler handler)
        {
            DoubleTapHandler -= handler;
        }

        public void AddHoldHandler(TouchManager.HoldEventHandler handler)
        {
            HoldHandler += handler;
        }

        public void RemoveHoldHandler(TouchManager.HoldEventHandler handler)
        {
            HoldHandler -= handler;
        }

        public void AddTouchDownHandler(TouchManager.TouchDownEventHandler handler)
        {
            TouchDownHandler += handler;
        }

        public void RemoveTouchDownHandler(TouchManager.TouchDownEventHandler handler)
        {
            TouchDownHandler -= handler;
        }

        public void AddTouchMoveHandler(TouchManager.TouchMoveEventHandler handler)
        {
            TouchMovedHandler += handler;
        }

        public void RemoveTouchMoveHandler(TouchManager.TouchMoveEventHandler handler)
        {
            TouchMovedHandler -= handler;
        }

        public void AddTouchUpHandler(TouchManager.TouchUpEventHandler handler)
        {
            TouchUpHandler += handler;
        }

        public void RemoveTouchUpHandler(TouchManager.TouchUpEventHandler handler)
        {
            TouchUpHandler -= handler;
        }

        private void NativeView_Touch(object sender, Android.Views.View.TouchEventArgs e)
        {
            // For Down, Move, Up and Cancel the action index is 0, so those cases report the first
            // pointer; only PointerDown and PointerUp use the finger that changed.
            int pointerIndex = e.Event.ActionIndex;
            int pointerId = e.Event.GetPointerId(pointerIndex);
            MotionEventActions action = e.Event.ActionMasked;
            
            MotionEvent.PointerCoords pointerCoords = new MotionEvent.PointerCoords();

            e.Event.GetPointerCoords(pointerIndex, pointerCoords);

            // Example: a pointer at 525 px on a display with density 2.625 becomes 200 units.
            double x = resourceProvider.FromPlatformPixels(pointerCoords.X);
            double y = resourceProvider.FromPlatformPixels(pointerCoords.Y);
            // Becomes true only when an Up ends a gesture that was judged a swipe.
            bool shouldCancelTouch = false;

            switch (action)
            {
                case MotionEventActions.Down:
                    if (IsSwipeEnabled)
                    {
                        firstTouch = new Point(x, y);
                    }
                    OnTouchDown(new TouchContext(new Point(x, y), pointerId));
                    break;
                case MotionEventActions.Move:

                    if (IsSwipeEnabled)
                    {
                        var dx = firstTouch.X - x;
                        var dy = firstTouch.Y - y;
                        // Example: start at (100,100) and move to (92,104): dx is 8, which is over
                        // 5, and |dy| is 4, which is under 30 and under 8, so this is a swipe.
                        // Moving to (94,140) instead gives dx 6 and dy -40, so it is not a swipe.
                        // Moves with |dx| of 5 or less leave the gesture undecided.
                        if (!isDecided && Math.Abs(dx) > 5)
                        {
                            if (Math.Abs(dx) > Math.Abs(dy) && Math.Abs(dy) < 30)
                            {
                                isDecided = true;
                                isSwiping = true;
                            }
                            else
                            {
                                isDecided = true;
                                isSwiping = false;
                            }
                        }

                        // In swipe mode, moves are reported only after the gesture has been judged
                        // a swipe.
                        if (isSwiping)
                        {
                            OnTouchMoved(new TouchContext(new Point(x, y), pointerId));
                        }
                    }
                    else
                    {
                        OnTouchMoved(new TouchContext(new Point(x, y), pointerId));
                    }

                    break;
                case MotionEventActions.Up:
                    if (IsSwipeEnabled)
                    {
                        if (isSwiping)
                        {
                            shouldCancelTouch = true;
                        }
                        // Up and Cancel reset the decision, so the next gesture decides afresh.
                        // PointerUp leaves it as it is.
                        isSwiping = false;
                        isDecided = false;
                    }
                    OnTouchUp(new TouchContext(new Point(x, y), pointerId));
                    break;
                // A second finger moves the swipe origin to its own position, while later moves
                // are measured from the first pointer's coordinates.
                case MotionEventActions.PointerDown:
                    if (IsSwipeEnabled)
                    {
                        firstTouch = new Point(x, y);
                    }
                    OnTouchDown(new TouchContext(new Point(x, y), pointerId));
                    break;
                case MotionEventActions.PointerUp:
                    OnTouchUp(new TouchContext(new Point(x, y), pointerId));
                    break;
                case MotionEventActions.Cancel:
                    // A cancelled gesture ends its swipe decision as Up does.
                    isSwiping = false;
                    isDecided = false;
                    break;
            }

            // Only in swipe mode is the touch released to the view's own handling, and only when
            // it is neither a swipe nor the Up that ends one. Otherwise Handled keeps its existing
            // value.
            if (IsSwipeEnabled)
            {
                if (!isSwiping && !shouldCancelTouch)
                {
                    e.Handled = false;
                }
            }
            shouldCancelTouch = false;

            // The detector receives every event, whatever the swipe state, so tap, double-tap and
            // hold detection run alongside the raw touch handlers.
            gestureDetector.OnTouchEvent(e.Event);

        }

        /// <summary>
        /// The TouchContext built here carries only a location, with no pointer id. The command
        /// runs after the handlers, with the view as its parameter.
        /// </summary>
        public void OnTap(Point location)
        {
            TapHandler?.Invoke(view, new TouchContext(location));
            TapCommand?.Execute(view);
        }

        public void OnDoubleTap(Point location)
        {
            DoubleTapHandler?.Invoke(view, new TouchContext(location));
        }

        public void OnHold(Point location)
        {
            HoldHandler?.Invoke(view, new TouchContext(location));
            HoldCommand?.Execute(view);
        }

        public void OnTouchDown(TouchContext context)
        {
            TouchDownHandler?.Invoke(view, context);
        }

        public void OnTouchMoved(TouchContext context)
        {
            TouchMovedHandler?.Invoke(view, context);
        }

        public void OnTouchUp(TouchContext context)
        {
            TouchUpHandler?.Invoke(view, context);
        }
    }
}
