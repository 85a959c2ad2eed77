/*
 * Tests the Android INativeGestureRecognizer from DependencyService against synthetic touch
 * streams. Touched gets a new recognizer, initializes it for a view before that view is rendered,
 * and then renders the view as the main page. Pointer positions are given in dp and multiplied by
 * the display density, and each MotionEvent is dispatched to the renderer's native view on the
 * main thread. Handlers and commands append to a shared log in call order, and each test compares
 * that log with the order it expects. Thread.Sleep past GestureDetector.LongPressTimeout lets a
 * hold fire, or proves that none does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Views;
using TelroVel.Gestures;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using A = Android.Views.MotionEventActions;
using View = Xamarin.Forms.View;

namespace TelroVel.Tests
{
    public class GestureTests
    {
        // A recognizer from DependencyService, initialized before the view is rendered.
        class Touched
        {
            public readonly INativeGestureRecognizer R;
            /// <summary>
            /// Locked because handlers append on the main thread while the test thread reads the
            /// log in Take.
            /// </summary>
            public readonly List<string> Log = new List<string>();
            readonly View view = new BoxView();
            readonly Android.Views.View native;
            readonly float density;
            /// <summary>
            /// Event times passed to Send are offsets in ms from this moment.
            /// </summary>
            readonly long origin = Environment.TickCount64;
            /// <summary>
            /// The down time of the current gesture. It is set on Down and reused by every later
            /// event, since all events of one gesture carry the same down time.
            /// </summary>
            long down;

            public Touched(View v = null)
            {
                view = v ?? view;
                AppHost.Start();
                // NewInstance gives each test its own recognizer, with no handlers left from
                // earlier tests.
                R = DependencyService.Get<INativeGestureRecognizer>(DependencyFetchTarget.NewInstance);
                AppHost.OnMain(() => R.Initialize(view));
                AppHost.SetPage(new ContentPage { Content = view });
                // The native Android view the renderer made for the Forms view; touches are
                // dispatched to it.
                native = AppHost.OnMain(() => Platform.GetRenderer(view).View);
                density = AppHost.OnMain(() => Android.App.Application.Context.Resources.DisplayMetrics.Density);
                R.SetTapCommand(new Command(p => Add("tap command", p)));
                R.SetHoldCommand(new Command(p => Add("hold command", p)));
            }

            /// <summary>
            /// Asserts that every handler and command passes the Forms view as its sender or
            /// parameter.
            /// </summary>
            void Add(string s, object sender) { Assert.Same(view, sender); lock (Log) Log.Add(s); }

            /// <summary>
            /// Locations are logged back in dp with at most one decimal. At density 2, for example,
            /// 40 dp is sent as 80 px and logged as 40.
            /// </summary>
            public TouchManager.TapEventHandler H(string name) => (s, c) => Add($"{name} {c.Location.X:0.#},{c.Location.Y:0.#} #{c.PointerId}", s);

            /// <summary>
            /// Returns the entries so far and clears the log, so each part of a test checks only
            /// its own events.
            /// </summary>
            public string[] Take() { lock (Log) { var a = Log.ToArray(); Log.Clear(); return a; } }

            // Pointers (id, x dp, y dp) at t ms; returns Handled.
            public bool Send(A action, long t, params (int Id, double X, double Y)[] p)
            {
                if (action == A.Down) down = origin + t;
                var coords = p.Select(q => new MotionEvent.PointerCoords { X = (float)(q.X * density), Y = (float)(q.Y * density) }).ToArray();
                // Builds a multi-pointer event whose pointer ids and pixel coordinates come from
                // the tuples.
                var e = MotionEvent.Obtain(down, origin + t, action, p.Length, p.Select(q => q.Id).ToArray(), coords);
                // Returns the view's Handled result, which the ScrollView test checks.
                return AppHost.OnMain(() => native.DispatchTouchEvent(e));
            }

            public bool Send(A action, long t, double x, double y) => Send(action, t, (0, x, y));
        }

        [Fact]
        public void DownMoveUp_ReachTouchHandlersWithPointerIdAndDp()
        {
            var t = new Touched();
            t.R.AddTouchDownHandler(new TouchManager.TouchDownEventHandler(t.H("down")));
            t.R.AddTouchMoveHandler(new TouchManager.TouchMoveEventHandler(t.H("move")));
            t.R.AddTouchUpHandler(new TouchManager.TouchUpEventHandler(t.H("up")));
            // A second finger makes the touch neither a tap nor a hold, even when no finger moves.
            t.R.AddTapHandler(t.H("tap"));
            t.R.AddHoldHandler(new TouchManager.HoldEventHandler(t.H("hold")));

            t.Send(A.Down, 0, 40, 20);
            // The pointer index sits above bit 8 of the action, so this is the pointer at index 1,
            // with id 7, going down.
            t.Send(A.PointerDown | (A)(1 << 8), 10, (0, 40, 20), (7, 60, 80));
            t.Send(A.Move, 20, (0, 40, 20), (7, 60, 80));
            // Waits past the long-press timeout so that a hold, had one fired, would appear in the
            // log.
            Thread.Sleep(GestureDetector.LongPressTimeout + 100);
            t.Send(A.PointerUp | (A)(1 << 8), 530, (0, 40, 20), (7, 60, 80));
            t.Send(A.Up, 540, 40, 20);

            // Although the Move event carries both pointers, only one move entry, for pointer 0,
            // is expected.
            Assert.Equal(new[] { "down 40,20 #0", "down 60,80 #7", "move 40,20 #0", "up 60,80 #7", "up 40,20 #0" }, t.Take());
        }

        [Fact]
        public void QuickTap_CallsTapHandlerThenCommand()
        {
            var t = new Touched();
            t.R.AddTapHandler(t.H("tap"));
            t.R.AddHoldHandler(new TouchManager.HoldEventHandler(t.H("hold")));
            t.Send(A.Down, 0, 30, 10);
            // A 1 dp shift between down and up still counts as a tap; the logged location is that
            // of the Up event.
            t.Send(A.Up, 60, 31, 10);
            Thread.Sleep(GestureDetector.LongPressTimeout + 100);
            // The tap handler must run before the tap command.
            Assert.Equal(new[] { "tap 31,10 #0", "tap command" }, t.Take());
        }

        [Fact]
        public void TwoQuickTaps_CallDoubleTapHandler()
        {
            var t = new Touched();
            t.R.AddDoubleTapHandler(new TouchManager.DoubleTapEventHandler(t.H("double")));
            t.Send(A.Down, 0, 30, 10);
            t.Send(A.Up, 50, 30, 10);
            t.Send(A.Down, 150, 32, 12);
            t.Send(A.Up, 200, 32, 12);
            // Two taps 100 ms apart log the tap command once, from the first tap, and then the
            // double tap at the first Down's location.
            Assert.Equal(new[] { "tap command", "double 30,10 #0" }, t.Take());
        }

        [Fact]
        public void PressHeldPastLongPressTimeout_CallsHoldHandlerAndCommand()
        {
            var t = new Touched();
            t.R.AddHoldHandler(new TouchManager.HoldEventHandler(t.H("hold")));
            t.Send(A.Down, 0, 40, 20);
            Thread.Sleep(GestureDetector.LongPressTimeout + 150);
            // The Up time matches the real sleep, so the press lasts past the long-press timeout.
            t.Send(A.Up, GestureDetector.LongPressTimeout + 150, 40, 20);
            // The hold handler runs before the hold command and reports the position of the Down.
            Assert.Equal(new[] { "hold 40,20 #0", "hold command" }, t.Take());
        }

        [Fact]
        public void OnScrollView_OnlyHorizontalSwipesAreForwarded_EachGestureDecidesAfresh()
        {
            // The content is taller than the screen, so the ScrollView can scroll vertically.
            var t = new Touched(new ScrollView { Content = new BoxView { HeightRequest = 2000 } });
            t.R.AddTouchMoveHandler(new TouchManager.TouchMoveEventHandler(t.H("move")));

            // Undecided within 5 dp, then a swipe keeping Handled.
            Assert.False(t.Send(A.Down, 0, 100, 100));
            // A 4 dp move is within 5 dp, so the gesture is undecided: not handled and not
            // forwarded.
            Assert.False(t.Send(A.Move, 10, 104, 100));
            // A 12 dp horizontal and 4 dp vertical move makes the gesture a swipe. From here each
            // move is handled and forwarded, even the vertical one that follows.
            Assert.True(t.Send(A.Move, 20, 112, 104));
            Assert.True(t.Send(A.Move, 30, 112, 140));
            Assert.True(t.Send(A.Up, 40, 112, 140));
            Assert.Equal(new[] { "move 112,104 #0", "move 112,140 #0" }, t.Take());

            // Mostly vertical: not forwarded nor handled, even when it turns horizontal.
            Assert.False(t.Send(A.Down, 1000, 100, 100));
            // Moving 12 dp horizontally and 15 dp vertically makes the gesture vertical, and it
            // stays so when it later turns horizontal.
            Assert.False(t.Send(A.Move, 1010, 112, 115));
            Assert.False(t.Send(A.Move, 1020, 160, 115));
            Assert.False(t.Send(A.Up, 1030, 160, 115));
            Assert.Empty(t.Take());

            t.Send(A.Down, 2000, 100, 100);
            // A new Down decides afresh, so the same first move as before is again a forwarded
            // swipe.
            Assert.True(t.Send(A.Move, 2010, 112, 104));
            t.Send(A.Up, 2020, 112, 104);
            Assert.Equal(new[] { "move 112,104 #0" }, t.Take());

            // 30 dp vertical: no swipe.
            t.Send(A.Down, 3000, 100, 100);
            // Even though the horizontal move of 40 dp exceeds the vertical 32 dp, no swipe is
            // expected.
            Assert.False(t.Send(A.Move, 3010, 140, 132));
            Assert.Empty(t.Take());
        }
    }
}
