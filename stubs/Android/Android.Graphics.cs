// Stand-in for Android.Graphics' Color, ColorFilter, PorterDuff and the Drawable/GradientDrawable classes: they keep what was set.
using System.Linq;

namespace Android.Graphics
{
    public partial struct Color
    {
        readonly int argb;
        public Color(int argb) { this.argb = argb; }
        public Color(byte r, byte g, byte b, byte a) { argb = a << 24 | r << 16 | g << 8 | b; }
        public int ToArgb() => argb;
        public static Color Transparent => new Color(0);
        public static Color LightGray => new Color(unchecked((int)0xFFD3D3D3));
        public static implicit operator int(Color c) => c.argb;
        public override string ToString() => "#" + argb.ToString("X8");
    }

    public partial class ColorFilter : Java.Lang.Object { }

    public partial class PorterDuff : Java.Lang.Object
    {
        public sealed partial class Mode : Java.Lang.Enum
        {
            Mode(string name) : base(name) { }
            public static Mode SrcIn { get; } = new Mode("SRC_IN");
        }
    }

    public partial class PorterDuffColorFilter : ColorFilter
    {
        public PorterDuffColorFilter(Color color, PorterDuff.Mode mode) { Color = color; Mode = mode; }
        public Color Color { get; }
        public PorterDuff.Mode Mode { get; }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract partial class Drawable : Java.Lang.Object
    {
        public (int Left, int Top, int Right, int Bottom) Bounds { get; private set; }
        public virtual void SetBounds(int left, int top, int right, int bottom) => Bounds = (left, top, right, bottom);
        public virtual Drawable Mutate() => this;
        public virtual ConstantState GetConstantState() => null;

        public abstract partial class ConstantState : Java.Lang.Object
        {
            public abstract Drawable NewDrawable();
        }
    }

    /// <summary>What the theme or a resource without a shape draws (an underline, a bitmap): nothing to read.</summary>
    class PlaceholderDrawable : Drawable { }

    public partial class GradientDrawable : Drawable
    {
        float[] cornerRadii;
        public GradientDrawable() { }
        public int FillColor { get; private set; }
        public int StrokeWidth { get; private set; }
        public Color StrokeColor { get; private set; }
        public float CornerRadius { get; private set; }
        public virtual void SetColor(int argb) => FillColor = argb;
        public virtual void SetStroke(int width, Color color) { StrokeWidth = width; StrokeColor = color; }
        /// <summary>
        /// A negative radius is kept as given here, whereas Android clamps it to 0.
        /// </summary>
        public virtual void SetCornerRadius(float radius) { CornerRadius = radius; cornerRadii = null; }
        public virtual void SetCornerRadii(float[] radii) => cornerRadii = radii?.ToArray();
        public virtual float[] GetCornerRadii() => cornerRadii?.ToArray();
        public override ConstantState GetConstantState() => new State(this);

        class State : ConstantState
        {
            readonly GradientDrawable source;
            public State(GradientDrawable source) { this.source = source; }
            /// <summary>
            /// Each drawable built here is an independent snapshot of the source's current values.
            /// On Android, drawables made from one constant state share that state until mutate()
            /// is called.
            /// </summary>
            public override Drawable NewDrawable() => new GradientDrawable
            {
                FillColor = source.FillColor, StrokeWidth = source.StrokeWidth, StrokeColor = source.StrokeColor,
                CornerRadius = source.CornerRadius, cornerRadii = source.cornerRadii?.ToArray()
            };
        }
    }
}
