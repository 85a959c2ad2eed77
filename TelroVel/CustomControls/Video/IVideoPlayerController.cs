using System;

namespace TelroVel.CustomControls.Video
{
    /// <summary>What the platform renderer reports back to the VideoPlayerView.</summary>
    public interface IVideoPlayerController
    {
        VideoStatus Status { get; set; }

        TimeSpan Duration { get; set; }

        void VideoIsReadyForPlayback();
    }
}
