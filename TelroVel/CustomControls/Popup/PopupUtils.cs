using System.Linq;
using Xamarin.Forms;

namespace TelroVel.CustomControls.Popup
{
    public static class PopupUtils
    {
        /// <summary>
        /// The page on top of the modal stack, or the main page when nothing is pushed modally.
        /// </summary>
        public static Page GetCurrentNavigationPageOrMainPage()
        {
            var mainPage = Application.Current?.MainPage;
            return mainPage?.Navigation.ModalStack.LastOrDefault() ?? mainPage;
        }

        /// <summary>
        /// The popup's rectangle in window coordinates (Forms units), or null while it has no view
        /// or its anchor (the placement target, else the parent page) has no native location yet.
        /// Along the placement axis an offset is the gap from the anchor (Bottom: VerticalOffset
        /// below it, Left: HorizontalOffset left of it); across it the offset shifts right/down from
        /// the aligned edge. Before the popup has been laid out its size is the view's measure.
        /// </summary>
        public static Rectangle? TryGetPopupRect(IPopup popup)
        {
            var view = popup.View;
            VisualElement anchor = (VisualElement)popup.PlacementTarget ?? popup.GetParentPage();
            if (view == null || anchor == null)
            {
                return null;
            }

            var location = DependencyService.Get<ILocationUtilsService>()?.TryGetElementLocationInWindow(anchor);
            if (location == null)
            {
                return null;
            }

            var size = new Size(popup.ActualWidth, popup.ActualHeight);
            if (!(size.Width > 0 && size.Height > 0))
            {
                size = view.Measure(double.PositiveInfinity, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request;
            }

            var target = new Rectangle(location.Value, new Size(anchor.Width, anchor.Height));
            double alignedX = Align(target.X, target.Width, size.Width, (int)popup.HorizontalPlacement) + popup.HorizontalOffset;
            double alignedY = Align(target.Y, target.Height, size.Height, (int)popup.VerticalPlacement) + popup.VerticalOffset;

            switch (popup.Placement)
            {
                case PlacementMode.Top:
                    return new Rectangle(alignedX, target.Top - size.Height - popup.VerticalOffset, size.Width, size.Height);
                case PlacementMode.Left:
                    return new Rectangle(target.Left - size.Width - popup.HorizontalOffset, alignedY, size.Width, size.Height);
                case PlacementMode.Right:
                    return new Rectangle(target.Right + popup.HorizontalOffset, alignedY, size.Width, size.Height);
                case PlacementMode.Center:
                    return new Rectangle(alignedX, alignedY, size.Width, size.Height);
                default:
                    return new Rectangle(alignedX, target.Bottom + popup.VerticalOffset, size.Width, size.Height);
            }
        }

        // 0 = start edges line up, 1 = centers, 2 = end edges.
        private static double Align(double start, double length, double size, int alignment)
        {
            return start + (length - size) * alignment / 2;
        }
    }
}
