using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace TelroVel.Services.Video
{
    /// <summary>
    /// Draws an overlay onto each frame of a video between a start and an end time and encodes the result into a new file.
    /// </summary>
    public interface IVideoCompostionService
    {
        /// <summary>Draws the overlay of the frame shown at the given time (seconds from the start of the output).</summary>
        delegate void FrameCallbackDelegate(SKSurface surface, float timestampSeconds);

        /// <summary>Progress of the composition, from 0 to 1.</summary>
        delegate void ProgressCallbackDelegate(float progress);

        /// <summary>Size of the output video as it is displayed.</summary>
        delegate void ResolutionChangeCallbackDelegate(int width, int height);

        string GetOutputVideoFileNameExtension();

        string GetOutputVideoMIMEType();

        /// <summary>Returns the output path, or null when cancelled.</summary>
        Task<string> ComposeVideo(string srcFilePath, string dstFilePath, FrameCallbackDelegate frameCallback, ProgressCallbackDelegate progressCallback,
            ResolutionChangeCallbackDelegate resolutionChangeCallback, CancellationToken ct, float startTime = 0, float endTime = float.MaxValue,
            float maxOutputWidth = float.MaxValue, float maxOutputHeight = float.MaxValue);
    }
}
