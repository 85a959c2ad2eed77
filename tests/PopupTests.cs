/*
 * Checks the Android popup behind IPopup and ModalPopupHelper: where it opens relative to a
 * target, its pixel size, how it animates in and out, and when it closes. The constructor builds a
 * page whose only child is a padded button, used as the placement target, and shows it. Expected
 * positions are worked out in dp from the button's window location, then turned into pixels with
 * Px. WindowOf finds a popup by matching the view held in each window's content container. State
 * is read and changed on the main thread through AppHost.OnMain, and WaitUntil polls while
 * animations run.
 */
using System;
using System.Linq;
using System.Threading;
using PopupWindow = Android.Widget.PopupWindow;
using Stubs;
using TelroVel.CustomControls.Modal;
using TelroVel.CustomControls.Popup;
using TelroVel.Droid.Popup;
using Xamarin.Forms;
using Xunit;

namespace TelroVel.Tests
{
    public class PopupTests
    {
        readonly Button button = new Button { Text = "Open", HeightRequest = 40 };
        readonly ContentPage page;

        public PopupTests()
        {
            page = new ContentPage { Content = new StackLayout { Padding = new Thickness(30, 60), Children = { button } } };
            AppHost.SetPage(page);
        }

        static double Density => AppHost.OnMain(() => (double)Android.App.Application.Context.Resources.DisplayMetrics.Density);
        /// <summary>
        /// Truncates toward zero: at density 2, 52.5 dp gives 105 px, and 52.7 dp gives 105 as
        /// well.
        /// </summary>
        static int Px(double dp) => (int)(dp * Density);

        /// <summary>
        /// Returns the newest window whose container wraps the view, or null if none does.
        /// </summary>
        static PopupWindow WindowOf(View view) =>
            AppHost.OnMain(() => Host.PopupWindows.LastOrDefault(w => (w.ContentView as IGViewContainer)?.View == view));

        static void WaitUntil(Func<bool> condition)
        {
            // Tries up to 300 times, 10 ms apart (about three seconds), then asserts on one last
            // check.
            for (var i = 0; i < 300 && !AppHost.OnMain(condition); i++) Thread.Sleep(10);
            Assert.True(AppHost.OnMain(condition));
        }

        IPopup OpenBelowButton(View view, PopupAnimationType animation = PopupAnimationType.FadeAndScale)
        {
            return AppHost.OnMain(() =>
            {
                // NewInstance gives each call its own popup instead of a shared one.
                var popup = DependencyService.Get<IPopup>(DependencyFetchTarget.NewInstance);
                popup.AnimationType = animation;
                popup.View = view;
                popup.PlacementTarget = button;
                popup.IsOpen = true;
                return popup;
            });
        }

        /// <summary>
        /// These 100 by 50 dp sizes are what the size and centring assertions expect.
        /// </summary>
        static BoxView NewView() => new BoxView { WidthRequest = 100, HeightRequest = 50 };

        [Fact]
        public void OpensViewBelowTargetSizedAndAnimatedIn()
        {
            var view = NewView();
            var context = new object();
            AppHost.OnMain(() => page.BindingContext = context);
            var opened = 0;
            var popup = AppHost.OnMain(() => DependencyService.Get<IPopup>(DependencyFetchTarget.NewInstance));
            // Subscribed before opening, so exactly one IsOpenChanged is expected.
            popup.IsOpenChanged += (s, e) => opened++;
            AppHost.OnMain(() => { popup.AnimationType = PopupAnimationType.FadeAndScale; popup.View = view; popup.PlacementTarget = button; popup.IsOpen = true; });

            var window = WindowOf(view);
            Assert.NotNull(window);
            Assert.Equal(1, opened);
            var location = AppHost.OnMain(() => DependencyService.Get<ILocationUtilsService>().TryGetElementLocationInWindow(button)).Value;
            Assert.True(location.Y > 0 && button.Height > 0);
            // Below placement adds a 4 dp gap. If the button were at (30, 60) dp with height 40 at
            // density 2, X would be Px(34) = 68 and Y would be Px(104) = 208.
            Assert.Equal(Px(location.X + 4), window.X);
            Assert.Equal(Px(location.Y + button.Height + 4), window.Y);
            Assert.Equal(Px(100), window.Width);
            Assert.Equal(Px(50), window.Height);

            var container = (IGViewContainer)window.ContentView;
            Assert.Same(view, container.renderer.Element);
            // The placement target is the view's parent, so the view inherits its binding context.
            Assert.Same(button, view.Parent);
            Assert.Same(context, view.BindingContext);
            Assert.Equal(window.Width, container.Width);
            // The view is laid out at its requested 100 dp width, compared to zero decimal places.
            Assert.Equal(100, view.Width, 0);
            // FadeAndScale ends fully opaque at scale 1.
            WaitUntil(() => container.Alpha == 1f && container.ScaleX == 1f && container.ScaleY == 1f);
            Assert.True(window.IsShowing);
            AppHost.OnMain(() => popup.IsOpen = false);
            WaitUntil(() => !window.IsShowing);
        }

        [Fact]
        public void ModalPopupOpensCenteredAndHideAnimatesOutThenDismissesAndDisposes()
        {
            var view = NewView();
            var context = new object();
            // Waits at most three seconds for the keyed modal to show.
            ModalPopupHelper.ShowPopup("modal", view, context).Wait(3000);

            var window = WindowOf(view);
            Assert.True(window.IsShowing);
            Assert.Same(context, view.BindingContext);
            // Centred in the page: a 360 dp wide page gives X = Px((360 - 100) / 2) = Px(130).
            Assert.Equal(Px((page.Width - 100) / 2), window.X);
            Assert.Equal(Px((page.Height - 50) / 2), window.Y);
            var container = (IGViewContainer)window.ContentView;
            // The renderer is kept here because the container drops its reference on close, and
            // its disposal is checked afterwards.
            var renderer = (Java.Lang.Object)container.renderer;
            WaitUntil(() => container.Alpha == 1f);

            ModalPopupHelper.HidePopup("modal");
            // Right after HidePopup the window is still showing, because dismissal waits for the
            // hide animation.
            Assert.True(AppHost.OnMain(() => window.IsShowing));
            WaitUntil(() => !window.IsShowing);
            // The hide animation ends at alpha 0 and scale 0.75 before the window is dismissed.
            Assert.Equal(0f, container.Alpha);
            Assert.Equal(0.75f, container.ScaleX);
            Assert.Equal(0.75f, container.ScaleY);
            // After dismissal the renderer is disposed, the container lets go of it, and the view
            // is detached from its parent.
            Assert.True(renderer.IsDisposed);
            Assert.Null(container.renderer);
            Assert.Null(view.Parent);
        }

        [Fact]
        public void WithoutAnimationClosesAtOnce()
        {
            var view = NewView();
            var popup = OpenBelowButton(view, PopupAnimationType.None);
            var window = WindowOf(view);
            Assert.True(window.IsShowing);
            // With no animation, closing dismisses the window within the same main-thread call.
            Assert.False(AppHost.OnMain(() => { popup.IsOpen = false; return window.IsShowing; }));
        }

        [Fact]
        public void TouchOutsideClosesThroughModalPopupHelperOnlyWhenTouchOutsideToClose()
        {
            // The PopupKey matches the ShowPopup key, so a touch outside can close the popup by
            // key through ModalPopupHelper.
            var keyed = new PopupContentView { PopupKey = "touch", WidthRequest = 100, HeightRequest = 50 };
            ModalPopupHelper.ShowPopup("touch", keyed, null).Wait(3000);
            var window = WindowOf(keyed);

            // A touch one pixel inside the window's corner is not outside, so it stays open.
            Host.TouchOutsidePopups(window.X + 1, window.Y + 1);
            Assert.True(AppHost.OnMain(() => window.IsShowing));
            Host.TouchOutsidePopups(0, 0);
            Assert.False(AppHost.OnMain(() => window.IsShowing));

            var view = NewView();
            var popup = OpenBelowButton(view, PopupAnimationType.None);
            // With TouchOutsideToClose off, a touch outside leaves both IsOpen and the window
            // unchanged.
            AppHost.OnMain(() => popup.TouchOutsideToClose = false);
            Host.TouchOutsidePopups(0, 0);
            Assert.True(AppHost.OnMain(() => popup.IsOpen && WindowOf(view).IsShowing));
            AppHost.OnMain(() => popup.IsOpen = false);
        }

        [Fact]
        public void ChangingPlacementMovesShowingWindow()
        {
            var view = NewView();
            var popup = OpenBelowButton(view, PopupAnimationType.None);
            var location = AppHost.OnMain(() => DependencyService.Get<ILocationUtilsService>().TryGetElementLocationInWindow(button)).Value;

            AppHost.OnMain(() => popup.Placement = PlacementMode.Top);
            var window = WindowOf(view);
            Assert.True(window.IsShowing);
            // Top placement puts the bottom edge 4 dp above the target: y = target y -
            // ActualHeight - 4.
            Assert.Equal(Px(location.Y - popup.ActualHeight - 4), window.Y);

            AppHost.OnMain(() => popup.Placement = PlacementMode.Right);
            // Right placement starts 4 dp past the target's right edge, with the top offset by 4
            // dp.
            Assert.Equal(Px(location.X + button.Width + 4), window.X);
            Assert.Equal(Px(location.Y + 4), window.Y);
            AppHost.OnMain(() => popup.IsOpen = false);
        }

        [Fact]
        public void PopupWithoutViewDoesNotOpen()
        {
            var before = AppHost.OnMain(() => Host.PopupWindows.Count);
            var popup = AppHost.OnMain(() =>
            {
                var p = DependencyService.Get<IPopup>(DependencyFetchTarget.NewInstance);
                p.PlacementTarget = button;
                p.IsOpen = true;
                return p;
            });
            // With no View set, opening adds no window and ActualWidth stays NaN.
            Assert.Equal(before, AppHost.OnMain(() => Host.PopupWindows.Count));
            Assert.True(double.IsNaN(popup.ActualWidth));
        }
    }
}
