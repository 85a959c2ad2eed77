/*
 * Playback states of a VideoPlayerView; NotReady is the starting value until playback is ready.
 */
namespace TelroVel.CustomControls.Video
{
    public enum VideoStatus
    {
        NotReady,
        Playing,
        Paused
    }
}
