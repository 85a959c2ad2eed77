using Xamarin.Forms;

namespace TelroVel.CustomControls
{
    /// <summary>
    /// Which corners take which radius: Regular rounds all four with Radius1, Horizontal the left
    /// corners with Radius1 and the right ones with Radius2, Vertical the bottom corners with Radius1
    /// and the top ones with Radius2.
    /// </summary>
    public enum CornerRadiusType
    {
        Regular,
        Horizontal,
        Vertical
    }

    /// <summary>
    /// The two radii of an RBFrame, in Forms units.
    /// </summary>
    public class RBCornerRadiuses
    {
        public RBCornerRadiuses()
        {
        }

        public RBCornerRadiuses(double radius1, double radius2)
        {
            Radius1 = radius1;
            Radius2 = radius2;
        }

        public double Radius1 { get; set; }

        public double Radius2 { get; set; }
    }

    /// <summary>
    /// Frame whose corners are rounded per side pair.
    /// </summary>
    public class RBFrame : Frame
    {
        public static readonly BindableProperty CornerTypeProperty =
            BindableProperty.Create(nameof(CornerType), typeof(CornerRadiusType), typeof(RBFrame), CornerRadiusType.Regular);

        public static readonly BindableProperty CornerRadiusesProperty =
            BindableProperty.Create(nameof(CornerRadiuses), typeof(RBCornerRadiuses), typeof(RBFrame), defaultValueCreator: _ => new RBCornerRadiuses());

        public CornerRadiusType CornerType
        {
            get { return (CornerRadiusType)GetValue(CornerTypeProperty); }
            set { SetValue(CornerTypeProperty, value); }
        }

        public RBCornerRadiuses CornerRadiuses
        {
            get { return (RBCornerRadiuses)GetValue(CornerRadiusesProperty); }
            set { SetValue(CornerRadiusesProperty, value); }
        }
    }
}
