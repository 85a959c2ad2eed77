/*
 * Reads VideoMetadata from a video file and returns the frame at a given time as a stream.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace TelroVel.Interfaces
{
    public interface IVideoMetadataGenerator
    {
        Task<VideoMetadata> GenerateMetadata(string videoPath);
        Task<Stream> GetFrameAtTime(string videoPath, TimeSpan timeSpan);
    }
}
