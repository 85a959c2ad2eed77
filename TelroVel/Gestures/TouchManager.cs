/*
 * Groups the delegate types for touch events; each one takes the touched view and a TouchContext.
 */
using Xamarin.Forms;

namespace TelroVel.Gestures
{
    public class TouchManager
    {
        /// <summary>
        /// All six share one signature but are distinct types, so a handler of one type cannot be
        /// passed where another is expected.
        /// </summary>
        public delegate void TapEventHandler(View sender, TouchContext context);
        public delegate void DoubleTapEventHandler(View sender, TouchContext context);
        public delegate void HoldEventHandler(View sender, TouchContext context);
        public delegate void TouchDownEventHandler(View sender, TouchContext context);
        public delegate void TouchMoveEventHandler(View sender, TouchContext context);
        public delegate void TouchUpEventHandler(View sender, TouchContext context);
    }
}
