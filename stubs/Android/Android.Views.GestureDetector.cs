// Stand-in for Android.Views.GestureDetector: just the down, second finger, single tap, double tap, long press and scroll its one listener acts on.
using Android.OS;

namespace Android.Views
{
    public partial class GestureDetector : Java.Lang.Object
    {
        // Android's defaults (ViewConfiguration): times in ms, slops in dp.
        public const int DoubleTapTimeout = 300, LongPressTimeout = 400;
        const float TouchSlopDp = 8, DoubleTapSlopDp = 100;

        readonly IOnGestureListener listener;
        readonly Handler handler = new Handler(Looper.MyLooper() ?? Looper.MainLooper);
        readonly float touchSlop, doubleTapSlop;
        // tapUp: the up of the last press if it was a single tap, which a quick second down makes a double tap.
        MotionEvent down, tapUp;
        float lastX, lastY;
        bool tap;
        // Bumping it drops the pending long press.
        int press;

        public GestureDetector(Android.Content.Context context, IOnGestureListener listener)
        {
            this.listener = listener;
            float density = context.Resources.DisplayMetrics.Density;
            touchSlop = TouchSlopDp * density;
            doubleTapSlop = DoubleTapSlopDp * density;
        }

        public virtual bool OnTouchEvent(MotionEvent ev)
        {
            float x = ev.GetX(), y = ev.GetY();
            switch (ev.ActionMasked)
            {
                case MotionEventActions.Down:
                    bool doubleTap = tapUp != null && ev.EventTime - tapUp.EventTime <= DoubleTapTimeout && Near(down, x, y, doubleTapSlop);
                    if (doubleTap) (listener as IOnDoubleTapListener)?.OnDoubleTap(down);
                    down = ev;
                    lastX = x; lastY = y;
                    tap = !doubleTap;
                    int p = ++press;
                    handler.PostDelayed(() => { if (press == p) { tap = false; listener.OnLongPress(down); } }, LongPressTimeout);
                    return listener.OnDown(ev);
                case MotionEventActions.Move:
                    if (Near(down, x, y, touchSlop)) break;
                    tap = false;
                    press++;
                    float dx = lastX - x, dy = lastY - y;
                    lastX = x; lastY = y;
                    return listener.OnScroll(down, ev, dx, dy);
                case MotionEventActions.PointerDown:
                    // A second finger makes the press neither a tap nor a hold.
                    tap = false;
                    press++;
                    break;
                case MotionEventActions.Up:
                    press++;
                    tapUp = tap ? ev : null;
                    return tap && listener.OnSingleTapUp(ev);
            }
            return false;
        }

        static bool Near(MotionEvent e, float x, float y, float slop)
        {
            float dx = e.GetX() - x, dy = e.GetY() - y;
            return dx * dx + dy * dy <= slop * slop;
        }

        public interface IOnGestureListener : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable
        {
            bool OnDown(MotionEvent e);
            bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
            void OnLongPress(MotionEvent e);
            bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
            void OnShowPress(MotionEvent e);
            bool OnSingleTapUp(MotionEvent e);
        }

        public interface IOnDoubleTapListener : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable
        {
            bool OnDoubleTap(MotionEvent e);
            bool OnDoubleTapEvent(MotionEvent e);
            bool OnSingleTapConfirmed(MotionEvent e);
        }
    }
}
