/*
 * Checks what the Android renderers, effects and platform services apply to native controls:
 * autofill and IME settings on entries, removed underlines, picker cursors, frame corners and
 * fill, image tint, button caps, and dp/pixel and location conversions. Each test shows a fresh
 * page, then reads native state on the main thread. ControlOf takes the first child of the wanted
 * native type inside an element's renderer view. WithDensity sets Host's display density for the
 * duration of an action.
 */
using System;
using System.Linq;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Views.Autofill;
using Android.Views.InputMethods;
using Android.Widget;
using TelroVel.CustomControls;
using TelroVel.CustomControls.Popup;
using TelroVel.Gestures;
using TelroVel.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using AButton = Android.Widget.Button;
using XButton = Xamarin.Forms.Button;

namespace TelroVel.Tests
{
    public class RendererTests
    {
        static TControl ControlOf<TControl>(VisualElement element) where TControl : Android.Views.View => AppHost.OnMain(() =>
        {
            var renderer = (ViewGroup)Platform.GetRenderer(element).View;
            // First throws if the renderer has no child of that type, which fails the test.
            return Enumerable.Range(0, renderer.ChildCount).Select(renderer.GetChildAt).OfType<TControl>().First();
        });

        static void WithDensity(float density, Action action)
        {
            var old = Stubs.Host.Density;
            Stubs.Host.Density = density;
            // Restored in finally, so a failing assertion does not leave the changed density for
            // later tests.
            try { action(); }
            finally { Stubs.Host.Density = old; }
        }

        [Fact]
        public void EntriesGetThePlainLookAndCustomEntriesAutofill()
        {
            var password = new CustomEntry { AutoFillHint = CustomEntry.CustomEntryAutofillHint.Password };
            var username = new CustomEntry { AutoFillHint = CustomEntry.CustomEntryAutofillHint.Username };
            var none = new CustomEntry { AutoFillHint = CustomEntry.CustomEntryAutofillHint.None };
            var plain = new Entry();
            AppHost.SetPage(new ContentPage { Content = new StackLayout { Children = { password, username, none, plain } } });

            var (p, u, n, e) = (ControlOf<EditText>(password), ControlOf<EditText>(username), ControlOf<EditText>(none), ControlOf<EditText>(plain));
            // Password and Username hints mark the field as important for autofill and set the
            // hint strings "password" and "username".
            Assert.Equal(new[] { ImportantForAutofill.Yes, ImportantForAutofill.Yes }, new[] { p.ImportantForAutofill, u.ImportantForAutofill });
            Assert.Equal(new[] { "password", "username" }, p.GetAutofillHints().Concat(u.GetAutofillHints()));
            // A None hint opts the field out (No) and sets no hints. A plain Entry keeps the
            // default Auto.
            Assert.Equal(ImportantForAutofill.No, n.ImportantForAutofill);
            Assert.Null(n.GetAutofillHints());
            Assert.Equal(ImportantForAutofill.Auto, e.ImportantForAutofill);
            Assert.Null(e.GetAutofillHints());
            // Every entry, custom or plain, gets Done, vertical centring, no suggestions and a
            // transparent GradientDrawable background.
            foreach (var control in new[] { p, u, n, e })
            {
                Assert.Equal(ImeAction.Done, control.ImeOptions);
                Assert.Equal(GravityFlags.CenterVertical, control.Gravity);
                Assert.True(control.InputType.HasFlag(Android.Text.InputTypes.TextFlagNoSuggestions));
                Assert.Equal(Android.Graphics.Color.Transparent.ToArgb(), Assert.IsType<GradientDrawable>(control.Background).FillColor);
            }
        }

        [Fact]
        public void EditorLosesUnderlineAndSuggestions()
        {
            var editor = new Editor();
            AppHost.SetPage(new ContentPage { Content = editor });

            var control = ControlOf<EditText>(editor);
            Assert.Equal(ImeAction.Done, control.ImeOptions);
            // The editor's input type is exactly the no-suggestions flag, with no other flags.
            Assert.Equal(Android.Text.InputTypes.TextFlagNoSuggestions, control.InputType);
            Assert.Equal(0, Assert.IsType<GradientDrawable>(control.Background).FillColor);
        }

        [Fact]
        public void SearchBarLosesUnderlineAtTheRenderersChildPath()
        {
            var searchBar = new SearchBar();
            AppHost.SetPage(new ContentPage { Content = searchBar });

            var search = ControlOf<SearchView>(searchBar);
            // Walks child 0, then that view's child 2, then that view's child 1, and expects this
            // LinearLayout's background to be removed.
            var plate = ((search.GetChildAt(0) as LinearLayout).GetChildAt(2) as LinearLayout).GetChildAt(1) as LinearLayout;
            Assert.Null(plate.Background);
        }

        [Fact]
        public void NormalPickerIsPlainAndEveryPickerHidesTheCursor()
        {
            var normal = new NormalPicker();
            var plain = new Picker();
            AppHost.SetPage(new ContentPage { Content = new StackLayout { Children = { normal, plain } } });

            var normalControl = ControlOf<EditText>(normal);
            var plainControl = ControlOf<EditText>(plain);
            // NormalPicker's ImeOptions are exactly NoExtractUi, and its background has no stroke.
            // A plain Picker is not given that IME value.
            Assert.Equal((ImeAction)ImeFlags.NoExtractUi, normalControl.ImeOptions);
            Assert.Equal(0, Assert.IsType<GradientDrawable>(normalControl.Background).StrokeWidth);
            Assert.False(normalControl.IsCursorVisible);
            Assert.False(plainControl.IsCursorVisible);
            Assert.NotEqual((ImeAction)ImeFlags.NoExtractUi, plainControl.ImeOptions);
        }

        [Theory]
        [InlineData(CornerRadiusType.Horizontal, new float[] { 16, 16, 32, 32, 32, 32, 16, 16 })]
        [InlineData(CornerRadiusType.Vertical, new float[] { 32, 32, 32, 32, 16, 16, 16, 16 })]
        [InlineData(CornerRadiusType.Regular, new float[] { 16, 16, 16, 16, 16, 16, 16, 16 })]
        public void RBFrameRoundsCornersInAndroidsOrder(CornerRadiusType type, float[] radii)
        {
            WithDensity(2, () =>
            {
                var frame = new RBFrame { CornerType = type, CornerRadiuses = new RBCornerRadiuses(8, 16), BackgroundColor = Xamarin.Forms.Color.Blue };
                AppHost.SetPage(new ContentPage { Content = frame });

                var shape = AppHost.OnMain(() => (GradientDrawable)Platform.GetRenderer(frame).View.Background);
                Assert.Equal(radii, shape.GetCornerRadii());
                // Blue in ARGB is 0xFF0000FF.
                Assert.Equal(unchecked((int)0xFF0000FF), shape.FillColor);
            });
        }

        [Fact]
        public void RBFrameRebuildsItsDrawableWhenTheColourChanges()
        {
            var frame = new RBFrame { BackgroundColor = Xamarin.Forms.Color.Blue };
            AppHost.SetPage(new ContentPage { Content = frame });
            var view = AppHost.OnMain(() => Platform.GetRenderer(frame).View);
            var before = view.Background;

            AppHost.OnMain(() => frame.BackgroundColor = Xamarin.Forms.Color.Red);

            // A colour change swaps in a new drawable rather than recolouring the old one.
            Assert.NotSame(before, view.Background);
            Assert.Equal(unchecked((int)0xFFFF0000), ((GradientDrawable)view.Background).FillColor);
        }

        [Fact]
        public void TintedImageIsTintedUntilTheColourIsTransparent()
        {
            var image = new TintedImage { TintColor = Xamarin.Forms.Color.Red };
            AppHost.SetPage(new ContentPage { Content = image });

            var control = ControlOf<ImageView>(image);
            var filter = Assert.IsType<PorterDuffColorFilter>(control.ColorFilter);
            // The tint is a SrcIn colour filter in opaque red.
            Assert.Equal((unchecked((int)0xFFFF0000), PorterDuff.Mode.SrcIn), (filter.Color.ToArgb(), filter.Mode));

            AppHost.OnMain(() => image.TintColor = Xamarin.Forms.Color.Transparent);
            // Setting the tint to transparent removes the filter instead of applying a clear tint.
            Assert.Null(control.ColorFilter);
        }

        [Fact]
        public void ButtonWithTheEffectIsNotAllCaps()
        {
            var withEffect = new XButton { Text = "Record" };
            // The effect is resolved by its registered name, and only the button carrying it loses
            // all caps.
            withEffect.Effects.Add(Effect.Resolve("TelroVel.ButtonNoAllCapsEffect"));
            var plain = new XButton { Text = "Record" };
            AppHost.SetPage(new ContentPage { Content = new StackLayout { Children = { withEffect, plain } } });

            Assert.False(ControlOf<AButton>(withEffect).IsAllCaps);
            Assert.True(ControlOf<AButton>(plain).IsAllCaps);
        }

        [Fact]
        public void NativeResourceProviderConvertsBetweenPixelsAndDp()
        {
            AppHost.Start();
            var provider = DependencyService.Get<INativeResourceProvider>();
            WithDensity(2, () =>
            {
                // At density 2, 60 px is 30 dp, and 30 dp converts back to 60 px.
                Assert.Equal(30, provider.FromPlatformPixels(60));
                Assert.Equal(60, provider.ToPlatformPixels(30));
            });
        }

        [Fact]
        public void AutofillCommitReachesTheCurrentActivitysManager()
        {
            var activity = AppHost.Start();
            var manager = (AutofillManager)AppHost.OnMain(() => activity.GetSystemService(Java.Lang.Class.FromType(typeof(AutofillManager))));
            var before = manager.Commits;

            AppHost.OnMain(() => DependencyService.Get<IAndroidAutofillManager>().Commit());

            // One Commit call raises the current activity's manager's count by exactly one.
            Assert.Equal(before + 1, manager.Commits);
        }

        [Fact]
        public void LocationUtilsServiceGivesTheWindowLocationInDp()
        {
            WithDensity(2, () =>
            {
                var box = new BoxView();
                var layout = new AbsoluteLayout();
                layout.Children.Add(box, new Rectangle(10, 20, 50, 40));
                AppHost.SetPage(new ContentPage { Padding = new Thickness(5, 7, 0, 0), Content = layout });
                var service = DependencyService.Get<ILocationUtilsService>();

                // The box sits at (10, 20) inside the layout and the page padding is (5, 7), so
                // its location is (15, 27) in dp regardless of density 2.
                Assert.Equal(new Point(15, 27), AppHost.OnMain(() => service.TryGetElementLocationInWindow(box)));
                // An element that is not on the page has no location, so the service returns null.
                Assert.Null(AppHost.OnMain(() => service.TryGetElementLocationInWindow(new BoxView())));
            });
        }
    }
}
