// Stand-in for Android.Views' InputEvent, MotionEvent (+PointerCoords, MotionEventActions) and View.Touch: touches the host delivers to a view.
using System;
using System.Linq;

namespace Android.Views
{
    public abstract partial class InputEvent : Java.Lang.Object
    {
        /// <summary>When the event happened, in milliseconds (uptime base).</summary>
        public abstract long EventTime { get; }
    }

    public enum MotionEventActions
    {
        Down = 0, Up = 1, Move = 2, Cancel = 3, PointerDown = 5, PointerUp = 6,
        Mask = 0xff, PointerIndexMask = 0xff00, PointerIndexShift = 8
    }

    public sealed partial class MotionEvent : InputEvent
    {
        readonly int[] ids;
        readonly PointerCoords[] coords;
        readonly long eventTime;

        MotionEvent(long eventTime, MotionEventActions action, int[] ids, PointerCoords[] coords)
        {
            this.eventTime = eventTime; Action = action; this.ids = ids; this.coords = coords;
        }

        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState = 0)
            => new MotionEvent(eventTime, action, new[] { 0 }, new[] { new PointerCoords { X = x, Y = y } });

        /// <summary>An event the host delivers; for PointerDown/PointerUp the action carries the pointer index (index &lt;&lt; 8).</summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, int pointerCount, int[] pointerIds, PointerCoords[] pointerCoords, int metaState = 0)
            => new MotionEvent(eventTime, action, pointerIds.Take(pointerCount).ToArray(),
                pointerCoords.Take(pointerCount).Select(c => new PointerCoords { X = c.X, Y = c.Y }).ToArray());

        public MotionEventActions Action { get; }
        public MotionEventActions ActionMasked => Action & MotionEventActions.Mask;
        public int ActionIndex => ((int)Action & (int)MotionEventActions.PointerIndexMask) >> (int)MotionEventActions.PointerIndexShift;
        public override long EventTime => eventTime;
        public int GetPointerId(int pointerIndex) => ids[pointerIndex];
        public float GetX() => GetX(0);
        public float GetY() => GetY(0);
        public float GetX(int pointerIndex) => coords[pointerIndex].X;
        public float GetY(int pointerIndex) => coords[pointerIndex].Y;

        public void GetPointerCoords(int pointerIndex, PointerCoords outPointerCoords)
        {
            outPointerCoords.X = coords[pointerIndex].X;
            outPointerCoords.Y = coords[pointerIndex].Y;
        }

        public sealed partial class PointerCoords : Java.Lang.Object
        {
            public float X { get; set; }
            public float Y { get; set; }
        }
    }

    public partial class View
    {
        /// <summary>Raised for each touch event delivered to the view (the view's OnTouchListener).</summary>
        public event EventHandler<TouchEventArgs> Touch;

        /// <summary>
        /// Delivers a touch event to this view as the window does: the Touch listeners get it first
        /// (Handled starts true); returns whether it was consumed.
        /// </summary>
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            var handler = Touch;
            if (handler == null) return false;
            var args = new TouchEventArgs(true, e);
            handler(this, args);
            return args.Handled;
        }

        public partial class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }
    }
}
