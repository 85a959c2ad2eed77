// Stand-in for Android.Views.View's measure/layout pass (MeasureSpec, Measure/OnMeasure, Layout/OnLayout, OnSizeChanged) and the alpha/scale properties animations set.
namespace Android.Views
{
    public enum MeasureSpecMode { Unspecified = 0, Exactly = 1 << 30, AtMost = unchecked((int)0x80000000) }

    public partial class View
    {
        public static class MeasureSpec
        {
            const int ModeMask = unchecked((int)0xC0000000);
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & ~ModeMask) | ((int)mode & ModeMask);
            public static int GetSize(int measureSpec) => measureSpec & ~ModeMask;
            public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & ModeMask);
        }

        public int MeasuredWidth { get; private set; }
        public int MeasuredHeight { get; private set; }
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }
        public int Width => Right - Left;
        public int Height => Bottom - Top;
        public virtual float Alpha { get; set; } = 1;
        public virtual float ScaleX { get; set; } = 1;
        public virtual float ScaleY { get; set; } = 1;

        /// <summary>
        /// Calls OnMeasure every time, with no cache and no check that a measured size was set,
        /// where Android throws IllegalStateException if none was set.
        /// </summary>
        public void Measure(int widthMeasureSpec, int heightMeasureSpec) => OnMeasure(widthMeasureSpec, heightMeasureSpec);

        /// <summary>Without an override a view takes the size its parent offers, and 0 when unbounded.</summary>
        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) =>
            SetMeasuredDimension(DefaultSize(widthMeasureSpec), DefaultSize(heightMeasureSpec));

        static int DefaultSize(int spec) => MeasureSpec.GetMode(spec) == MeasureSpecMode.Unspecified ? 0 : MeasureSpec.GetSize(spec);

        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
        {
            MeasuredWidth = measuredWidth;
            MeasuredHeight = measuredHeight;
        }

        /// <summary>Places the view in its parent: a new size reaches OnSizeChanged first, then OnLayout runs.</summary>
        public void Layout(int l, int t, int r, int b)
        {
            int oldWidth = Width, oldHeight = Height;
            bool changed = l != Left || t != Top || r != Right || b != Bottom;
            Left = l; Top = t; Right = r; Bottom = b;
            if (oldWidth != Width || oldHeight != Height) OnSizeChanged(Width, Height, oldWidth, oldHeight);
            // OnLayout runs on every call, even when the bounds are unchanged and no layout was
            // requested, where Android skips it.
            OnLayout(changed, l, t, r, b);
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }
        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }
    }
}
