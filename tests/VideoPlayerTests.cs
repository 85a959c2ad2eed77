/*
 * Drives the VideoPlayerView Forms control through its Android renderer against a short generated
 * clip, checking status, duration, position, looping, speed, sources and transport controls on
 * both the view and the native VideoView. Show puts the view on a page and takes out the VideoView
 * inside the renderer's control, and Playing also waits for playback to begin. Changes to the view
 * are made on the main thread through AppHost.OnMain, while WaitFor polls for player state that
 * arrives asynchronously.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Android.Media;
using Android.Widget;
using TelroVel.CustomControls.Video;
using TelroVel.Droid.CustomRenderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace TelroVel.Tests
{
    public class VideoPlayerTests
    {
        /// <summary>
        /// Generated once and shared by all tests: ffmpeg writes a 2 second, 320x240, 30 fps test
        /// pattern in yuv420p to a new temp folder, so expected durations sit around 2000 ms.
        /// </summary>
        static readonly Lazy<string> Clip = new Lazy<string>(() =>
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory("player").FullName, "clip.mp4");
            Process.Start("ffmpeg", $"-v error -f lavfi -i testsrc=size=320x240:rate=30 -t 2 -pix_fmt yuv420p {path}").WaitForExit();
            return path;
        });

        static (VideoPlayerView, VideoView) Show(VideoSource source)
        {
            var view = new VideoPlayerView { Source = source };
            AppHost.SetPage(new ContentPage { Content = view });
            // The native VideoView is the first child of the renderer's control and is read on the
            // main thread.
            return (view, AppHost.OnMain(() => (VideoView)((VideoPlayerViewRenderer)Platform.GetRenderer(view)).Control.GetChildAt(0)));
        }

        static (VideoPlayerView, VideoView) Playing()
        {
            var (view, video) = Show(new FileVideoSource { File = Clip.Value });
            WaitFor(() => video.IsPlaying);
            return (view, video);
        }

        static void WaitFor(Func<bool> condition)
        {
            // Polls every 10 ms for up to 5000 ms, then asserts once more so a timeout fails the
            // test instead of returning quietly.
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < 5000) Thread.Sleep(10);
            Assert.True(condition());
        }

        /// <summary>
        /// Pauses and then sets Position, which is how these tests seek the view.
        /// </summary>
        static void Seek(VideoPlayerView view, int ms) => AppHost.OnMain(() => { view.Pause(); view.Position = TimeSpan.FromMilliseconds(ms); });

        [Fact]
        public void FileSourceWithAutoPlay_Plays()
        {
            var (view, _) = Show(new FileVideoSource { File = Clip.Value });
            var offMain = 0;
            // Counts Position change notifications raised off the main looper; there must be none,
            // so position updates reach bindings on the UI thread.
            view.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(view.Position) && Android.OS.Looper.MyLooper() != Android.OS.Looper.MainLooper) offMain++; };
            Assert.Equal(VideoStatus.Playing, view.Status);
            WaitFor(() => view.Duration > TimeSpan.Zero);
            // The reported duration must be within 50 ms of the clip's 2 seconds.
            Assert.InRange(view.Duration.TotalMilliseconds, 1950, 2050);
            WaitFor(() => view.Position > TimeSpan.FromMilliseconds(100));
            var first = view.Position;
            // Position must keep advancing between two reads while the status stays Playing.
            WaitFor(() => view.Position > first);
            Assert.Equal(VideoStatus.Playing, view.Status);
            Assert.Equal(0, offMain);
        }

        [Fact]
        public void Pause_StopsUpdates_PositionWhilePausedSeeks()
        {
            var (view, video) = Playing();
            Thread.Sleep(100);
            AppHost.OnMain(view.Pause);
            Assert.Equal(VideoStatus.Paused, view.Status);
            Assert.False(video.IsPlaying);
            Thread.Sleep(100);
            // Position must stay frozen while paused, and the native position may lead the
            // reported one by at most 100 ms.
            var paused = view.Position;
            Thread.Sleep(200);
            Assert.Equal(paused, view.Position);
            Assert.InRange(video.CurrentPosition - paused.TotalMilliseconds, 0, 100);

            // Setting Position while paused seeks the native player exactly, here to 1500 ms.
            AppHost.OnMain(() => view.Position = TimeSpan.FromMilliseconds(1500));
            Assert.Equal(1500, video.CurrentPosition);

            // Stop releases the player; a later position waits for the next prepared source.
            AppHost.OnMain(() => { view.Stop(); view.Position = TimeSpan.FromMilliseconds(500); });
            Assert.Equal(VideoStatus.Paused, view.Status);
        }

        [Fact]
        public void LoopAndPlaybackSpeed_ReachThePlayer()
        {
            var (view, video) = Show(null);
            MediaPlayer player = null;
            // Captures the MediaPlayer once the source is prepared.
            video.Prepared += (sender, e) => player = (MediaPlayer)sender;
            // Set before there is a player: looping is applied once the source is prepared.
            AppHost.OnMain(() => { view.Loop = true; view.PlaybackSpeed = 1.5f; });
            AppHost.OnMain(() => view.Source = new FileVideoSource { File = Clip.Value });
            WaitFor(() => player != null);
            Assert.True(player.Looping);

            // Once a player exists, speed and looping changes go straight to it.
            AppHost.OnMain(() => { view.PlaybackSpeed = 2; view.Loop = false; });

            Assert.Equal(2f, player.PlaybackParams.Speed);
            Assert.False(player.Looping);
        }

        [Fact]
        public void EndOfClip_SetsPaused()
        {
            var (view, video) = Playing();
            // Starting 1800 ms into the 2000 ms clip leaves about 200 ms to play, after which the
            // end of the clip sets the status to Paused.
            Seek(view, 1800);
            AppHost.OnMain(view.Play);
            Assert.Equal(VideoStatus.Playing, view.Status);
            WaitFor(() => view.Status == VideoStatus.Paused);
            Assert.False(video.IsPlaying);
        }

        [Fact]
        public void MissingFile_SetsPausedThroughOnError()
        {
            // A file that does not exist fails to open, the error sets Paused, and the duration
            // stays zero.
            var (view, video) = Show(new FileVideoSource { File = Path.Combine(Path.GetTempPath(), "missing.mp4") });
            WaitFor(() => view.Status == VideoStatus.Paused);
            Assert.Equal(TimeSpan.Zero, view.Duration);
        }

        [Fact]
        public void ResourceAndUriSources_OpenTheirVideo()
        {
            var raw = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Resources", "raw")).FullName;
            File.Copy(Clip.Value, Path.Combine(raw, "intro.mp4"), true);
            try
            {
                var (view, video) = Show(new ResourceVideoSource { Path = "Intro.MP4" });
                var package = AppHost.OnMain(() => Android.App.Application.Context.PackageName);
                Assert.Equal($"android.resource://{package}/raw/intro", video.VideoSource);
                WaitFor(() => video.IsPlaying && view.Duration.TotalMilliseconds > 1900);
            }
            finally { File.Delete(Path.Combine(raw, "intro.mp4")); }

            // A URI source plays the same clip through its file URI.
            var (uriView, uriVideo) = Show(new UriVideoSource { Uri = new Uri(Clip.Value).AbsoluteUri });
            WaitFor(() => uriVideo.IsPlaying && uriView.Duration.TotalMilliseconds > 1900);
        }

        [Fact]
        public void BlankSource_KeepsPreviousVideoAndDoesNotPlay()
        {
            var (view, video) = Playing();
            AppHost.OnMain(view.Pause);
            // A whitespace file name, a URI source with no Uri and an empty resource path are each
            // ignored: the native source stays on the clip and playback stays paused.
            foreach (VideoSource blank in new VideoSource[] { new FileVideoSource { File = " " }, new UriVideoSource(), new ResourceVideoSource { Path = "" } })
            {
                AppHost.OnMain(() => view.Source = blank);
                Assert.Equal(Clip.Value, video.VideoSource);
                Assert.Equal(VideoStatus.Paused, view.Status);
                Assert.False(video.IsPlaying);
            }
        }

        [Fact]
        public void TransportControlsOff_DetachesMediaController()
        {
            var (view, video) = Show(new FileVideoSource { File = Clip.Value });
            var controller = video.MediaController;
            Assert.Same(video, controller.Player);
            // Turning transport controls off detaches the MediaController from the VideoView and
            // clears the controller's player.
            AppHost.OnMain(() => view.AreTransportControlsEnabled = false);
            Assert.Null(video.MediaController);
            Assert.Null(controller.Player);
        }
    }
}
