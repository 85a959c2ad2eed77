/*
 * Contract for a platform gesture source attached to one view. Handlers are added and removed per
 * gesture in matching pairs, using the delegate types declared in TouchManager. Each handler
 * receives the view and a TouchContext.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace TelroVel.Gestures
{
    /// <summary>
    /// Platform gesture source for one view: Initialize binds it to the view, handlers and commands get its touches.
    /// </summary>
    public interface INativeGestureRecognizer
    {
        /// <summary>
        /// Binds the recognizer to the view whose touches it reports.
        /// </summary>
        void Initialize(View view);
        void AddTapHandler(TouchManager.TapEventHandler handler);
        void RemoveTapHandler(TouchManager.TapEventHandler handler);
        void AddDoubleTapHandler(TouchManager.DoubleTapEventHandler handler);
        void RemoveDoubleTapHandler(TouchManager.DoubleTapEventHandler handler);
        void AddHoldHandler(TouchManager.HoldEventHandler handler);
        void RemoveHoldHandler(TouchManager.HoldEventHandler handler);
        void AddTouchDownHandler(TouchManager.TouchDownEventHandler handler);
        void RemoveTouchDownHandler(TouchManager.TouchDownEventHandler handler);
        void AddTouchMoveHandler(TouchManager.TouchMoveEventHandler handler);
        void RemoveTouchMoveHandler(TouchManager.TouchMoveEventHandler handler);
        void AddTouchUpHandler(TouchManager.TouchUpEventHandler handler);
        void RemoveTouchUpHandler(TouchManager.TouchUpEventHandler handler);
        /// <summary>
        /// Tap and hold can go to a handler or to a command; double tap and raw touch events take
        /// handlers only.
        /// </summary>
        void SetTapCommand(ICommand cmd);
        ICommand GetTapCommand();
        void SetHoldCommand(ICommand cmd);
        ICommand GetHoldCommand();
    }
}
