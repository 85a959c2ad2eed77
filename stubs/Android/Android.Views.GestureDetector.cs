// Stand-in for Android.Views.GestureDetector: a small working replacement that tells taps, double taps, long presses and scrolls apart.
using System;
using Android.OS;

namespace Android.Views
{
    public partial class GestureDetector : Java.Lang.Object
    {
        // Android's defaults (ViewConfiguration): times in ms, slops in dp.
        public const int TapTimeout = 100, DoubleTapTimeout = 300, DoubleTapMinTime = 40, LongPressTimeout = 400;
        const float TouchSlopDp = 8, DoubleTapSlopDp = 100;

        readonly IOnGestureListener listener;
        readonly IOnDoubleTapListener doubleTapListener;
        readonly Handler handler = new Handler(Looper.MyLooper() ?? Looper.MainLooper);
        readonly float touchSlop, doubleTapSlop;
        MotionEvent currentDown, previousUp;
        float lastX, lastY;
        bool stillDown, inLongPress, isDoubleTapping, inTapRegion, deferConfirmSingleTap, tapPending;
        // A delayed message runs only while its generation is current: bumping it removes the message.
        int pressGen, tapGen;

        public GestureDetector(Android.Content.Context context, IOnGestureListener listener)
        {
            this.listener = listener;
            doubleTapListener = listener as IOnDoubleTapListener;
            float density = context.Resources.DisplayMetrics.Density;
            touchSlop = TouchSlopDp * density;
            doubleTapSlop = DoubleTapSlopDp * density;
        }

        public virtual bool OnTouchEvent(MotionEvent ev)
        {
            float x = ev.GetX(), y = ev.GetY();
            bool handled = false;
            switch (ev.ActionMasked)
            {
                case MotionEventActions.Down:
                    if (doubleTapListener != null)
                    {
                        bool hadTap = tapPending;
                        RemoveTap();
                        if (hadTap && previousUp != null && IsConsideredDoubleTap(currentDown, previousUp, ev))
                        {
                            isDoubleTapping = true;
                            handled |= doubleTapListener.OnDoubleTap(currentDown);
                            handled |= doubleTapListener.OnDoubleTapEvent(ev);
                        }
                        else
                        {
                            tapPending = true;
                            Later(DoubleTapTimeout, () => tapGen, OnTapTimeout);
                        }
                    }
                    lastX = x; lastY = y;
                    currentDown = ev;
                    inTapRegion = stillDown = true;
                    inLongPress = deferConfirmSingleTap = false;
                    pressGen++;
                    Later(TapTimeout, () => pressGen, () => listener.OnShowPress(currentDown));
                    Later(LongPressTimeout, () => pressGen, OnLongPressTimeout);
                    handled |= listener.OnDown(ev);
                    break;
                case MotionEventActions.PointerDown:
                    // A second finger ends any tap.
                    pressGen++;
                    RemoveTap();
                    isDoubleTapping = inTapRegion = deferConfirmSingleTap = inLongPress = false;
                    break;
                case MotionEventActions.Move:
                    if (inLongPress) break;
                    float dx = x - currentDown.GetX(), dy = y - currentDown.GetY();
                    if (isDoubleTapping)
                    {
                        handled |= doubleTapListener.OnDoubleTapEvent(ev);
                    }
                    else if (inTapRegion ? dx * dx + dy * dy > touchSlop * touchSlop : Math.Abs(lastX - x) >= 1 || Math.Abs(lastY - y) >= 1)
                    {
                        handled = listener.OnScroll(currentDown, ev, lastX - x, lastY - y);
                        lastX = x; lastY = y;
                        if (inTapRegion)
                        {
                            inTapRegion = false;
                            RemoveTap();
                            pressGen++;
                        }
                    }
                    break;
                case MotionEventActions.Up:
                    stillDown = false;
                    if (isDoubleTapping)
                    {
                        handled |= doubleTapListener.OnDoubleTapEvent(ev);
                    }
                    else if (inLongPress)
                    {
                        RemoveTap();
                        inLongPress = false;
                    }
                    else if (inTapRegion)
                    {
                        handled = listener.OnSingleTapUp(ev);
                        if (deferConfirmSingleTap) doubleTapListener?.OnSingleTapConfirmed(ev);
                    }
                    previousUp = ev;
                    isDoubleTapping = deferConfirmSingleTap = false;
                    pressGen++;
                    break;
            }
            return handled;
        }

        bool IsConsideredDoubleTap(MotionEvent firstDown, MotionEvent firstUp, MotionEvent secondDown)
        {
            if (!inTapRegion) return false;
            long dt = secondDown.EventTime - firstUp.EventTime;
            float dx = firstDown.GetX() - secondDown.GetX(), dy = firstDown.GetY() - secondDown.GetY();
            return dt <= DoubleTapTimeout && dt >= DoubleTapMinTime && dx * dx + dy * dy < doubleTapSlop * doubleTapSlop;
        }

        void OnTapTimeout()
        {
            tapPending = false;
            if (stillDown) deferConfirmSingleTap = true;
            else doubleTapListener.OnSingleTapConfirmed(currentDown);
        }

        void OnLongPressTimeout()
        {
            RemoveTap();
            deferConfirmSingleTap = false;
            inLongPress = true;
            listener.OnLongPress(currentDown);
        }

        void RemoveTap() { tapGen++; tapPending = false; }

        void Later(long delay, Func<int> generation, Action run)
        {
            int g = generation();
            handler.PostDelayed(() => { if (generation() == g) run(); }, delay);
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
