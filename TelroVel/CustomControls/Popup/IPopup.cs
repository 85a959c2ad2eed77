using System;
using Xamarin.Forms;

namespace TelroVel.CustomControls.Popup
{
    /// <summary>
    /// Where a popup goes relative to its placement target (or its parent page when it has none).
    /// </summary>
    public enum PlacementMode { Bottom, Top, Left, Right, Center }

    /// <summary>
    /// Which edges line up across the placement axis: the popup's left edge with the target's left
    /// edge, centers, or right edges.
    /// </summary>
    public enum HorizontalPlacement { Left, Center, Right }

    public enum VerticalPlacement { Top, Center, Bottom }

    public enum PopupAnimationType { None, FadeAndScale }

    /// <summary>
    /// A Forms view shown in a native window over the page; sizes and positions are in Forms units.
    /// </summary>
    public interface IPopup
    {
        event EventHandler IsOpenChanged;
        View View { get; set; }
        bool IsOpen { get; set; }
        View PlacementTarget { get; set; }
        PlacementMode Placement { get; set; }
        HorizontalPlacement HorizontalPlacement { get; set; }
        VerticalPlacement VerticalPlacement { get; set; }
        double HorizontalOffset { get; set; }
        double VerticalOffset { get; set; }
        double ActualWidth { get; }
        double ActualHeight { get; }
        PopupAnimationType AnimationType { get; set; }
        bool TouchOutsideToClose { get; set; }
        bool Focusable { get; set; }
        Page GetParentPage();
        void UpdatePopupPosition();
    }

    public interface ILocationUtilsService
    {
        Point? TryGetElementLocationInWindow(VisualElement element);
    }

    /// <summary>
    /// Popup content that names its popup, so a close request from the window reaches the popup
    /// opened under that key.
    /// </summary>
    public class PopupContentView : ContentView
    {
        public static readonly BindableProperty PopupKeyProperty =
            BindableProperty.Create(nameof(PopupKey), typeof(string), typeof(PopupContentView), null);

        public string PopupKey
        {
            get { return (string)GetValue(PopupKeyProperty); }
            set { SetValue(PopupKeyProperty, value); }
        }
    }
}
