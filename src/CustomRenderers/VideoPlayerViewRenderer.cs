/*
 * Plays VideoPlayerView content on Android through a VideoView centred in a RelativeLayout. It
 * loads the element's URI, file or raw-resource source, handles the element's play, pause and stop
 * requests and property changes, and writes Duration, Status and Position back to the element.
 * Once the VideoView reports Prepared, the MediaPlayer it supplies is kept for seeks, speed and
 * looping, and _isPrepared guards those calls. While the video plays, a background loop pushes the
 * current position to the element every 50 ms on the main thread. Pausing, stopping, completion,
 * errors and disposal end that loop.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.Media;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using TelroVel.CustomControls.Video;
using TelroVel.Droid.CustomRenderers;
using Android.Widget;
using Android.OS;
using Xamarin.Forms.PlatformConfiguration.TizenSpecific;
using RelativeLayout = Android.Widget.RelativeLayout;

[assembly: ExportRenderer(typeof(VideoPlayerView), typeof(VideoPlayerViewRenderer))]
namespace TelroVel.Droid.CustomRenderers
{
    /// <summary>
    ///  VideoPlayerRenderer
    /// </summary>
    public class VideoPlayerViewRenderer : ViewRenderer<VideoPlayerView, RelativeLayout>, MediaPlayer.IOnErrorListener, MediaPlayer.IOnSeekCompleteListener, MediaPlayer.IOnCompletionListener
    {

        #region Fields
        private VideoView _videoView;
        /// <summary>
        /// This exists only while transport controls are enabled; it is cleared when they are
        /// turned off.
        /// </summary>
        private MediaController _mediaController;
        /// <summary>
        /// This is the player the VideoView passes in Prepared, used for seeks, playback speed and
        /// looping only while _isPrepared is true.
        /// </summary>
        private MediaPlayer _mediaPlayer;
        /// <summary>
        /// SetSource and OnStopRequested set this to false, and OnVideoViewPrepared sets it to
        /// true. Position, speed and Loop changes touch _mediaPlayer only while it is true.
        /// </summary>
        private bool _isPrepared;
        /// <summary>
        /// This is non-null exactly while a polling loop should be running.
        /// </summary>
        private CancellationTokenSource _updatePlaybackProgressTimerCancellationTokenSource;
        #endregion

        public VideoPlayerViewRenderer(Android.Content.Context context) : base(context)
        {
        }

        #region Methods

        /// <summary>
        /// Only one polling loop may run: while a token source exists, further calls return at
        /// once. The loop runs on a thread-pool thread with its own token source and, every 50 ms
        /// until cancelled, has the position reported on the main thread.
        /// </summary>
        private void StartPlaybackProgressTimer()
        {
            if (_updatePlaybackProgressTimerCancellationTokenSource != null)
            {
                return;
            }

            var cancellationTokenSource = _updatePlaybackProgressTimerCancellationTokenSource = new CancellationTokenSource();

            Task.Run(() =>
            {
                while (!cancellationTokenSource.Token.IsCancellationRequested)
                {
                    Device.BeginInvokeOnMainThread(UpdatePlaybackProgressFromTimer);
                    // When the token is cancelled, Wait throws OperationCanceledException, which
                    // ends the loop task. Cancellation can therefore cut a delay short.
                    Task.Delay(50).Wait(cancellationTokenSource.Token);
                }
            }, cancellationTokenSource.Token);
        }
        private void StopPlaybackProgressTimer()
        {
            // Cancelling ends the running loop. Clearing the field lets the next
            // StartPlaybackProgressTimer create a new one.
            _updatePlaybackProgressTimerCancellationTokenSource?.Cancel();
            _updatePlaybackProgressTimerCancellationTokenSource = null;
        }
        /// <summary>
        /// This runs on the main thread. VideoView gives the position in milliseconds, so 1500
        /// becomes 1.5 seconds.
        /// </summary>
        private void UpdatePlaybackProgressFromTimer()
        {
            var currentPosition = TimeSpan.FromMilliseconds(_videoView.CurrentPosition);

            ((IElementController)Element)?.SetValueFromRenderer(VideoPlayerView.PositionProperty, currentPosition);

            var videoPlayer = Element;
            // If something set Status to Paused without going through the pause path, polling is
            // stopped here on the next tick.
            if (videoPlayer != null && ((IVideoPlayerController)videoPlayer).Status == VideoStatus.Paused)
            {
                OnVideoStoppedPlaying();
            }
        }
        /// <summary>
        /// Status is set through IVideoPlayerController, and polling begins. Repeated calls start
        /// no extra loop.
        /// </summary>
        private void OnVideoStartedPlaying()
        {
            ((IVideoPlayerController)Element).Status = VideoStatus.Playing;
            StartPlaybackProgressTimer();
        }
        private void OnVideoStoppedPlaying()
        {
            ((IVideoPlayerController)Element).Status = VideoStatus.Paused;
            StopPlaybackProgressTimer();
        }

        #endregion

        #region Overrided utils

        /// <summary>
        /// The RelativeLayout and VideoView are created only the first time an element arrives.
        /// Every new element then gets transport controls, its source, the error listener and play,
        /// pause and stop handlers. The old element's handlers are removed.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<VideoPlayerView> args)
        {
            base.OnElementChanged(args);

            if (args.NewElement != null)
            {
                if (Control == null)
                {
                    _videoView = new VideoView(Context);

                    var layout = new RelativeLayout(Context);
                    layout.AddView(_videoView);

                    var layoutParams = new RelativeLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
                    layoutParams.AddRule(LayoutRules.CenterInParent);
                    _videoView.LayoutParameters = layoutParams;

                    // This is subscribed once with the view and removed in Dispose.
                    _videoView.Prepared += OnVideoViewPrepared;

                    SetNativeControl(layout);
                }

                SetAreTransportControlsEnabled();
                SetSource();

                _videoView.SetOnErrorListener(this);
                args.NewElement.PlayRequested += OnPlayRequested;
                args.NewElement.PauseRequested += OnPauseRequested;
                args.NewElement.StopRequested += OnStopRequested;
            }

            if (args.OldElement != null)
            {
                args.OldElement.PlayRequested -= OnPlayRequested;
                args.OldElement.PauseRequested -= OnPauseRequested;
                args.OldElement.StopRequested -= OnStopRequested;
            }
        }

        /// <summary>
        /// This unhooks Prepared and ends the polling loop before the base class disposes the
        /// native views, so no further position updates are queued.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (Control != null)
            {
                if (_videoView != null)
                {
                    _videoView.Prepared -= OnVideoViewPrepared;
                }
            }

            StopPlaybackProgressTimer();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs when a source has finished loading. It keeps the MediaPlayer, registers for seek
        /// and completion callbacks and applies Loop, which defaults to false with no element. It
        /// then marks the source prepared, reports the duration (converted from milliseconds) and
        /// tells the element playback is ready.
        /// </summary>
        private void OnVideoViewPrepared(object sender, EventArgs args)
        {
            if (sender is MediaPlayer mediaPlayer)
            {
                _mediaPlayer = mediaPlayer;

                _mediaPlayer.SetOnSeekCompleteListener(this);
                _mediaPlayer.SetOnCompletionListener(this);
                _mediaPlayer.Looping = Element?.Loop ?? false;
            }
            _isPrepared = true;

            IVideoPlayerController videoPlayer = Element;
            if (videoPlayer != null)
            {
                videoPlayer.Duration = TimeSpan.FromMilliseconds(_videoView.Duration);

                videoPlayer.VideoIsReadyForPlayback();
            }
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            base.OnElementPropertyChanged(sender, args);

            if (args.PropertyName == VideoPlayerView.AreTransportControlsEnabledProperty.PropertyName)
            {
                SetAreTransportControlsEnabled();
            }
            else if (args.PropertyName == VideoPlayerView.SourceProperty.PropertyName)
            {
                SetSource();
            }
            else if (args.PropertyName == VideoPlayerView.PositionProperty.PropertyName)
            {
                // A Position set before preparation is ignored, because there is no player to
                // seek.
                if (!_isPrepared)
                {
                    return;
                }

                // During playback the polling loop itself writes Position, so only a paused or
                // stopped video seeks. For example, setting Position to 00:00:30 while paused
                // seeks to 30000 ms, to the closest frame rather than only to a sync frame.
                if (!_videoView.IsPlaying)
                {
                    _mediaPlayer.SeekTo((int)Element.Position.TotalMilliseconds, MediaPlayerSeekMode.Closest);
                }
            }
            // Before the source is prepared there is no player: Prepared applies Loop, and speed
            // waits for its next change.
            else if (args.PropertyName == VideoPlayerView.PlaybackSpeedProperty.PropertyName && _isPrepared)
            {
                var playbackParams = new PlaybackParams();
                playbackParams.SetSpeed(Element.PlaybackSpeed);
                _mediaPlayer.PlaybackParams = playbackParams;
            }
            else if (args.PropertyName == VideoPlayerView.LoopProperty.PropertyName && _isPrepared)
            {
                _mediaPlayer.Looping = Element.Loop;
            }
        }

        /// <summary>
        /// Enabling creates a new MediaController bound to the VideoView. Disabling detaches the
        /// controller from the view and the view from the controller.
        /// </summary>
        private void SetAreTransportControlsEnabled()
        {
            if (Element.AreTransportControlsEnabled)
            {
                _mediaController = new MediaController(Context);
                _mediaController.SetMediaPlayer(_videoView);
                _videoView.SetMediaController(_mediaController);
            }
            else
            {
                _videoView.SetMediaController(null);
                if (_mediaController != null)
                {
                    _mediaController?.SetMediaPlayer(null);
                    _mediaController = null;
                }
            }
        }
        /// <summary>
        /// Loads whichever of the three source kinds the element holds. A blank URI, file or path,
        /// a null source or any other source type leaves the current video in place and skips
        /// autoplay. Prepared fires later for a newly set source.
        /// </summary>
        private void SetSource()
        {
            // Seeks and speed changes wait until Prepared fires for the new source.
            _isPrepared = false;

            bool hasSetSource = false;
            if (Element.Source is UriVideoSource uriVideoSource)
            {
                string uri = uriVideoSource.Uri;
                if (!string.IsNullOrWhiteSpace(uri))
                {
                    _videoView.SetVideoURI(Android.Net.Uri.Parse(uri));
                    hasSetSource = true;
                }
            }
            else if (Element.Source is FileVideoSource fileVideoSource)
            {
                string file = fileVideoSource.File;
                if (!string.IsNullOrWhiteSpace(file))
                {
                    _videoView.SetVideoPath(file);
                    hasSetSource = true;
                }
            }
            else if (Element.Source is ResourceVideoSource resourceVideoSource)
            {
                string package = Context?.PackageName;
                string path = resourceVideoSource.Path;

                if (!string.IsNullOrWhiteSpace(path))
                {
                    string nameWithoutExtension = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                    string assetFilePath = $"android.resource://{package}/raw/{nameWithoutExtension}";
                    _videoView.SetVideoURI(Android.Net.Uri.Parse(assetFilePath));
                    hasSetSource = true;
                }
            }

            // Start is called right after the source is set, before preparation finishes. Status
            // becomes Playing and polling starts immediately.
            if (hasSetSource && Element.AutoPlay)
            {
                _videoView.Start();
                OnVideoStartedPlaying();
            }
        }
        private void OnPlayRequested(object sender, EventArgs args)
        {
            _videoView.Start();
            OnVideoStartedPlaying();
        }
        private void OnPauseRequested(object sender, EventArgs args)
        {
            _videoView.Pause();
            OnVideoStoppedPlaying();
        }
        private void OnStopRequested(object sender, EventArgs args)
        {
            _videoView.StopPlayback();
            // StopPlayback released the player, so seeks wait for the next prepared source.
            _isPrepared = false;
            OnVideoStoppedPlaying();
        }
        #endregion

        /// <summary>
        /// Logs the error code, reports Paused and stops polling. Returning false tells the
        /// VideoView the error was not handled here.
        /// </summary>
        public bool OnError(MediaPlayer mp, [Android.Runtime.GeneratedEnum] MediaError what, int extra)
        {
            Console.WriteLine("VideoPlayerRendered OnError " + what.ToString());
            OnVideoStoppedPlaying();
            return false;
        }

        /// <summary>
        /// The MediaPlayer calls this when playback reaches the end without looping. The element is
        /// reported as Paused, and Position keeps its last polled value.
        /// </summary>
        public void OnCompletion(MediaPlayer mp)
        {
            _videoView.Pause();
            OnVideoStoppedPlaying();
        }

        /// <summary>
        /// Required by the listener interface; a finished seek needs no action.
        /// </summary>
        void MediaPlayer.IOnSeekCompleteListener.OnSeekComplete(MediaPlayer mp)
        {
            return;
        }

        
    }
}
