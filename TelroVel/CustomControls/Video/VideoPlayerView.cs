/*
 * Data moves in two directions. Source, AutoPlay, Position, PlaybackSpeed, Loop and
 * AreTransportControlsEnabled are ordinary bindable settings. Status and Duration look read-only
 * from outside and change only through the explicit IVideoPlayerController members. Play, Pause
 * and Stop do no playback work here; they only raise events, so with no subscriber they have no
 * effect.
 */
using System;
using Xamarin.Forms;

namespace TelroVel.CustomControls.Video
{
    /// <summary>
    /// Plays a video. The renderer reports Status, Duration and Position; Play, Pause and Stop are
    /// passed to it through the *Requested events.
    /// </summary>
    public class VideoPlayerView : View, IVideoPlayerController
    {
        public event EventHandler PlayRequested;
        public event EventHandler PauseRequested;
        public event EventHandler StopRequested;

        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(VideoSource), typeof(VideoPlayerView));

        public static readonly BindableProperty AutoPlayProperty =
            BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(VideoPlayerView), true);

        public static readonly BindableProperty AreTransportControlsEnabledProperty =
            BindableProperty.Create(nameof(AreTransportControlsEnabled), typeof(bool), typeof(VideoPlayerView), true);

        /// <summary>
        /// Unlike Status and Duration, Position has a public setter, so both consumers and the
        /// reporting side can write it.
        /// </summary>
        public static readonly BindableProperty PositionProperty =
            BindableProperty.Create(nameof(Position), typeof(TimeSpan), typeof(VideoPlayerView), TimeSpan.Zero);

        /// <summary>
        /// A value of 1 is normal speed; other values scale playback relative to that.
        /// </summary>
        public static readonly BindableProperty PlaybackSpeedProperty =
            BindableProperty.Create(nameof(PlaybackSpeed), typeof(float), typeof(VideoPlayerView), 1f);

        public static readonly BindableProperty LoopProperty =
            BindableProperty.Create(nameof(Loop), typeof(bool), typeof(VideoPlayerView), false);

        /// <summary>
        /// The key stays private, so outside code can read StatusProperty but cannot set it. Only
        /// this class changes Status, through the explicit interface setter below.
        /// </summary>
        static readonly BindablePropertyKey StatusPropertyKey =
            BindableProperty.CreateReadOnly(nameof(Status), typeof(VideoStatus), typeof(VideoPlayerView), VideoStatus.NotReady);

        public static readonly BindableProperty StatusProperty = StatusPropertyKey.BindableProperty;

        /// <summary>
        /// Duration works the same way and stays Zero until a value is reported through
        /// IVideoPlayerController.
        /// </summary>
        static readonly BindablePropertyKey DurationPropertyKey =
            BindableProperty.CreateReadOnly(nameof(Duration), typeof(TimeSpan), typeof(VideoPlayerView), TimeSpan.Zero);

        public static readonly BindableProperty DurationProperty = DurationPropertyKey.BindableProperty;

        public VideoSource Source
        {
            get { return (VideoSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public bool AutoPlay
        {
            get { return (bool)GetValue(AutoPlayProperty); }
            set { SetValue(AutoPlayProperty, value); }
        }

        public bool AreTransportControlsEnabled
        {
            get { return (bool)GetValue(AreTransportControlsEnabledProperty); }
            set { SetValue(AreTransportControlsEnabledProperty, value); }
        }

        public TimeSpan Position
        {
            get { return (TimeSpan)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public float PlaybackSpeed
        {
            get { return (float)GetValue(PlaybackSpeedProperty); }
            set { SetValue(PlaybackSpeedProperty, value); }
        }

        public bool Loop
        {
            get { return (bool)GetValue(LoopProperty); }
            set { SetValue(LoopProperty, value); }
        }

        public VideoStatus Status { get { return (VideoStatus)GetValue(StatusProperty); } }

        public TimeSpan Duration { get { return (TimeSpan)GetValue(DurationProperty); } }

        /// <summary>
        /// This is an explicit interface implementation: the setter is reachable only through an
        /// IVideoPlayerController reference, which keeps the public Status getter-only.
        /// </summary>
        VideoStatus IVideoPlayerController.Status
        {
            get { return Status; }
            set { SetValue(StatusPropertyKey, value); }
        }

        TimeSpan IVideoPlayerController.Duration
        {
            get { return Duration; }
            set { SetValue(DurationPropertyKey, value); }
        }

        /// <summary>The loaded video can be played: a view that is not playing it leaves NotReady for Paused.</summary>
        void IVideoPlayerController.VideoIsReadyForPlayback()
        {
            // Only the NotReady state moves. A view already Playing or Paused keeps its status, so
            // a repeated ready report cannot pause a running video.
            if (Status == VideoStatus.NotReady)
            {
                SetValue(StatusPropertyKey, VideoStatus.Paused);
            }
        }

        /// <summary>
        /// The ?. operator skips the call when nothing has subscribed, so the request is dropped
        /// instead of throwing.
        /// </summary>
        public void Play() => PlayRequested?.Invoke(this, EventArgs.Empty);

        public void Pause() => PauseRequested?.Invoke(this, EventArgs.Empty);

        public void Stop() => StopRequested?.Invoke(this, EventArgs.Empty);
    }
}
