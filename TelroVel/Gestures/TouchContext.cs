using Xamarin.Forms;

namespace TelroVel.Gestures
{
    /// <summary>Where a touch is (in dp, relative to the view) and which pointer made it.</summary>
    public class TouchContext
    {
        public TouchContext(Point location) : this(location, 0)
        {
        }

        public TouchContext(Point location, int pointerId)
        {
            Location = location;
            PointerId = pointerId;
        }

        public Point Location { get; }

        public int PointerId { get; }
    }
}
