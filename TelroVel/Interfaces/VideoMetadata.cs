using System;
using System.IO;

namespace TelroVel.Interfaces
{
    /// <summary>
    /// What a video file says about itself: a thumbnail, its length in seconds, its displayed size, rotation,
    /// frame rate and when it was recorded.
    /// </summary>
    public class VideoMetadata
    {
        public Stream ThumbnailStream { get; set; }
        public float Duration { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Rotation { get; set; }
        public float FrameRate { get; set; }
        public DateTime? RecordedOn { get; set; }
    }
}
