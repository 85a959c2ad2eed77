using System;

namespace TelroVel.Services.Video
{
    /// <summary>The clips differ in tracks, codecs or size, or one has no duration, so they cannot be joined.</summary>
    public class VideoJoinServiceIncompatibleFilesException : Exception
    {
        public VideoJoinServiceIncompatibleFilesException() : base("The video files cannot be joined.") { }
    }
}
