/*
 * Tests RBCaptureView on the Android host. Each test first calls Show, which makes the view the
 * main page and waits until lens enumeration has filled CameraProfiles and the posted bind has
 * run. The test then acts on the main looper through AppHost.OnMain and checks what Stubs.Host
 * recorded: the camera binding, the recordings with their file and audio flag, and the focus
 * point. Start and Stop post a call and then poll IsRecording, because the state changes later
 * than the posted call returns. Host flags such as FrontCameraPresent are shared by all tests, so
 * a test that changes one restores it in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Views;
using AndroidX.Camera.Core;
using AndroidX.Camera.View;
using AndroidX.ConstraintLayout.Widget;
using Stubs;
using TelroVel.Droid;
using TelroVel.Droid.CustomRenderers.Camera;
using TelroVel.Views.Video;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace TelroVel.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// Passing an existing view re-shows that same instance; with no argument a new view is
        /// created, so each call enumerates the lenses afresh.
        /// </summary>
        static RBCaptureView Show(RBCaptureView view = null)
        {
            view ??= new RBCaptureView();
            AppHost.SetPage(new ContentPage { Content = view });
            // CameraProfiles stays null until the lens enumeration has finished, so it serves as
            // the first signal that the view is ready.
            WaitFor(() => view.CameraProfiles != null);
            // The enumeration's message ends, then the bind it posted for the selected quality runs.
            AppHost.OnMain(() => { });
            AppHost.OnMain(() => { });
            return view;
        }

        /// <summary>
        /// Looks the PreviewView up inside the renderer's native control on the main thread,
        /// because the Android view tree is read there.
        /// </summary>
        static PreviewView Preview(RBCaptureView view) =>
            AppHost.OnMain(() => ((RBCaptureViewRenderer)Platform.GetRenderer(view)).Control.FindViewById<PreviewView>(Resource.Id.previewView));

        /// <summary>
        /// Polls every 10 ms for up to 5 s, then evaluates the condition once more inside the
        /// assert. A condition that becomes true just at the deadline still passes, and a timeout
        /// fails the test.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < 5000) Thread.Sleep(10);
            Assert.True(condition());
        }

        static void Start(RBCaptureView view)
        {
            AppHost.OnMain(view.StartRecording);
            WaitFor(() => view.IsRecording);
        }

        static void Stop(RBCaptureView view)
        {
            AppHost.OnMain(view.StopRecording);
            WaitFor(() => !view.IsRecording);
        }

        [Fact]
        public void Shown_FragmentInflatedInContainer_ListsLensQualitiesOnlyAtReachedFrameRates()
        {
            var view = Show();

            var preview = Preview(view);
            Assert.NotNull(preview);
            // The preview is expected to be held at a portrait 9:16 ratio by its ConstraintLayout
            // parameters.
            Assert.Equal("9:16", AppHost.OnMain(() => ((ConstraintLayout.LayoutParams)preview.LayoutParameters).DimensionRatio));
            // The back lens reaches 60 fps at 720p and 1080p but only 30 at 2160p (FHD); the front one only 30.
            Assert.Equal(new[]
            {
                "Back: SD 60-60, SD 30-30, HD 60-60, HD 30-30, FHD 30-30",
                "Front: SD 30-30, HD 30-30",
            }, view.CameraProfiles.Select(p => $"{p.CameraType}: " + string.Join(", ", p.Qualities.Select(q => $"{q.Resolution} {q.FpsRange.Lower}-{q.FpsRange.Upper}"))));
            Assert.Equal(CameraType.Back, view.SelectedProfile.CameraType);
            // The default is the back lens with its first listed quality. Host.CameraBinding names
            // a quality one step above the label shown: the label SD 60-60 binds HD at 60-60, HD
            // binds FHD and FHD binds UHD, as the asserts below also expect.
            Assert.Equal((CameraSelector.LensFacingBack, "HD", 60, 60), Host.CameraBinding);

            // A device with only a back lens lists that lens alone.
            Host.FrontCameraPresent = false;
            // The finally block restores the front lens, because tests run one after another and
            // share Host's flags.
            try { Assert.Equal(new[] { CameraType.Back }, Show().CameraProfiles.Select(p => p.CameraType)); }
            finally { Host.FrontCameraPresent = true; }
        }

        [Fact]
        public void SelectedQuality_BindsThatLensAndQuality()
        {
            var view = Show();
            var back = view.CameraProfiles.Single(p => p.CameraType == CameraType.Back);
            var front = view.CameraProfiles.Single(p => p.CameraType == CameraType.Front);

            AppHost.OnMain(() => view.SelectedQuality = back.Qualities.Last());
            // Changing the quality posts a rebind; this empty message waits until that rebind has
            // run.
            AppHost.OnMain(() => { });
            Assert.Equal((CameraSelector.LensFacingBack, "UHD", 30, 30), Host.CameraBinding);

            // The lens and the quality are both set in one main-thread message. Front Qualities[1]
            // is the label HD 30-30, which should bind the front lens at FHD.
            AppHost.OnMain(() => { view.SelectedProfile = front; view.SelectedQuality = front.Qualities[1]; });
            AppHost.OnMain(() => { });
            Assert.Equal((CameraSelector.LensFacingFront, "FHD", 30, 30), Host.CameraBinding);
        }

        [Fact]
        public void Recording_ReportsStateAndDuration_StopGivesCapturedFile()
        {
            var view = Show();
            string captured = null;
            view.MediaCaptured += (s, e) => captured = e.FilePath;

            Start(view);
            // Each CameraRecordings entry is the output file plus whether audio was prepared; Last
            // is the recording that Start just began.
            var (file, audio) = Host.CameraRecordings.Last();
            Assert.True(File.Exists(file));
            Assert.EndsWith(".mp4", file);
            Assert.True(audio);

            Host.CameraRecordingProgress(TimeSpan.FromSeconds(3.6), 250000);
            // Durations are cut to whole seconds rather than rounded: 3.6 s reads as 3 and 5.1 s
            // as 5.
            WaitFor(() => view.VideoDuration == TimeSpan.FromSeconds(3));
            Host.CameraRecordingProgress(TimeSpan.FromSeconds(5.1), 400000);
            WaitFor(() => view.VideoDuration == TimeSpan.FromSeconds(5));

            Stop(view);
            WaitFor(() => captured != null);
            // MediaCaptured must report the same path the recording was written to.
            Assert.Equal(file, captured);
        }

        [Fact]
        public void StartWhileRecording_Ignored_StartAfterStop_RecordsNewFile()
        {
            var view = Show();
            int before = Host.CameraRecordings.Count;
            Start(view);

            AppHost.OnMain(view.StartRecording);
            AppHost.OnMain(() => { });
            // A second StartRecording while recording adds no entry to Host.CameraRecordings and
            // leaves IsRecording true.
            Assert.Equal(before + 1, Host.CameraRecordings.Count);
            Assert.True(view.IsRecording);

            Stop(view);
            Start(view);
            Assert.Equal(before + 2, Host.CameraRecordings.Count);
            // A new recording after Stop must write to a different file than the first one.
            Assert.NotEqual(Host.CameraRecordings[before].File, Host.CameraRecordings[before + 1].File);
            Stop(view);
        }

        [Fact]
        public void AudioDisabled_RecordingPreparedWithoutAudio()
        {
            var view = Show();
            // Audio is turned off before Start, so the next recording is expected to be prepared
            // without it.
            AppHost.OnMain(() => view.IsAudioEnabled = false);

            Start(view);
            Assert.False(Host.CameraRecordings.Last().Audio);
            Stop(view);
        }

        [Fact]
        public void RecorderError_EndsInMediaCaptureFailed()
        {
            var view = Show();
            string failed = null;
            bool captured = false;
            view.MediaCaptureFailed += (s, e) => failed = e;
            view.MediaCaptured += (s, e) => captured = true;
            Start(view);

            // After the failure is reported, the view must raise MediaCaptureFailed with text that
            // contains the message, and it must drop IsRecording on its own.
            Host.CameraRecordingFails(3, "No space left on device");
            WaitFor(() => failed != null);
            Assert.Contains("No space left on device", failed);
            Assert.False(view.IsRecording);
            // Stopping after a failure must not raise MediaCaptured.
            AppHost.OnMain(view.StopRecording);
            AppHost.OnMain(() => { });
            Assert.False(captured);
        }

        [Fact]
        public void TouchOnPreview_StartsFocusAndMeteringThere()
        {
            var view = Show();
            var preview = Preview(view);

            // The touch is given in raw pixel coordinates. The test expects these same coordinates
            // to be passed to focus and metering, with both autofocus and auto-exposure flags.
            AppHost.OnMain(() => preview.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, 120, 340)));

            Assert.Equal((120f, 340f, FocusMeteringAction.FlagAf | FocusMeteringAction.FlagAe), Host.CameraFocus);
        }
    }
}
