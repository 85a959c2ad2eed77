using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Media;
using Android.Runtime;
using TelroVel.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(TelroVel.Droid.Services.VideoMetadataGenerator))]
namespace TelroVel.Droid.Services
{
    /// <summary>
    /// Reads thumbnail, duration, size, rotation, frame rate and recording date from a local video
    /// file.
    /// </summary>
    public class VideoMetadataGenerator : IVideoMetadataGenerator
    {
        /// <summary>
        /// Each value is set only if the retriever returns a parsable string; unset values keep
        /// their defaults.
        /// </summary>
        public async Task<VideoMetadata> GenerateMetadata(string videoPath)
        {
            return await Task.Run((() =>
            {
                // Open the video to extract metadata

                MediaMetadataRetriever retriever = new MediaMetadataRetriever();
                retriever.SetDataSource(videoPath);

                // Extract a frame at time 0 (start of the video).

                Bitmap bitmap = retriever.GetFrameAtTime(0);

                // Create a memory stream to hold the generated thumbnail
                var memoryStream = new MemoryStream();

                // With no frame at time 0 the thumbnail stream stays empty but is still returned.
                if (bitmap is not null)
                {
                    bitmap.Compress(Bitmap.CompressFormat.Jpeg, 100, memoryStream);
                    bitmap.Recycle();
                }

                // Reset the stream position to the beginning so it can be read by consumers
                memoryStream.Position = 0;

                var metadata = new VideoMetadata
                {
                    ThumbnailStream = memoryStream
                };

                // Retrieve video duration (milliseconds) and convert to seconds
                var hasDurationSet = int.TryParse(retriever.ExtractMetadata(MetadataKey.Duration), out var durationMilliSeconds);
                if (hasDurationSet)
                {
                    // For example, a value of "12500" milliseconds gives a duration of 12.5
                    // seconds.
                    metadata.Duration = (float) (durationMilliSeconds / 1000.0);
                }

                var hasWidthSet = int.TryParse(retriever.ExtractMetadata(MetadataKey.VideoWidth), out var width);
                if (hasWidthSet)
                {
                    metadata.Width = width;
                }

                // Retrieve video height (pixels)
                var hasHeightSet = int.TryParse(retriever.ExtractMetadata(MetadataKey.VideoHeight), out var height);
                if (hasHeightSet)
                {
                    metadata.Height = height;
                }

                // Retrieve video rotation (degrees)
                var hasRotationSet = int.TryParse(retriever.ExtractMetadata(MetadataKey.VideoRotation), out var rotation);
                if (hasRotationSet)
                {
                    metadata.Rotation = rotation;
                }

                // Retrieve video Frame Rate (frames per second)
                // The retriever writes the number with a dot whatever the device's culture.
                var hasFrameRateSet = float.TryParse(retriever.ExtractMetadata(MetadataKey.CaptureFramerate), NumberStyles.Float, CultureInfo.InvariantCulture, out var frameRate);
                if (hasFrameRateSet)
                {
                    metadata.FrameRate = frameRate;
                }

                // Retrieve video Date (recorded on)
                var dateString = retriever.ExtractMetadata(MetadataKey.Date);
                if (!string.IsNullOrEmpty(dateString))
                {
                    // Date strings come in several forms, so a general invariant parse is tried
                    // first, then the compact "yyyyMMddTHHmmss.fffZ" form, then a date-only form.
                    // All are read as UTC.
                    if (DateTime.TryParse(dateString, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
                            out var date)
                        || DateTime.TryParseExact(dateString, "yyyyMMddTHHmmss.fffZ",
                            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date)
                        || DateTime.TryParseExact(dateString, "yyyyMMdd", CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal, out date))
                        metadata.RecordedOn = date;
                }

                // Generic fallback for Frame Rate using total frame count if exact FPS metadata is missing
                if (metadata.FrameRate <= 0 && metadata.Duration > 0)
                {
                    // For example, 1500 frames over 25 seconds gives 60 frames per second. This
                    // runs only after the date step and only when no capture frame rate was found.
                    var hasFrameCountSet = int.TryParse(retriever.ExtractMetadata(MetadataKey.VideoFrameCount),
                        out var frameCount);
                    if (hasFrameCountSet)
                    {
                        metadata.FrameRate = frameCount / metadata.Duration;
                    }
                }

                // Swap Width and Height if the video is rotated by 90 or 270 degrees
                if (metadata.Rotation % 180 != 0)
                {
                    (metadata.Width, metadata.Height) = (metadata.Height, metadata.Width);
                }

                // Release the MediaMetadataRetriever resources
                retriever.Close();
                // The retriever is released only on the success path; an exception thrown above
                // leaves it open.
                retriever.Dispose();

                // Width and height are already swapped for 90 and 270 degree rotation, so they
                // describe the frame as displayed.
                return metadata;
            }));
        }

        /// <summary>
        /// Extract a frame from the video at a specific time
        /// </summary>
        /// <param name="videoPath">video path</param>
        /// <param name="timeSpan">time</param>
        /// <returns>image stream</returns>
        public Task<Stream> GetFrameAtTime(string videoPath, TimeSpan timeSpan)
	    {
		    var retriever = new MediaMetadataRetriever();
		    retriever.SetDataSource(videoPath);

		    // The retriever takes microseconds; 1.5 seconds becomes 1,500,000.
		    var timeMicroSeconds = (long)(timeSpan.TotalSeconds * 1000 * 1000);
		    
		    // Clamp the requested time to the video duration
		    var hasDurationSet = int.TryParse(retriever.ExtractMetadata(MetadataKey.Duration), out var durationMilliSeconds);
		    // Duration is in milliseconds and is scaled by 1000 to compare in microseconds; a
		    // request past the end is moved to the last instant.
		    if (hasDurationSet && timeMicroSeconds > durationMilliSeconds * 1000d)
		    {
			    timeMicroSeconds = (long)(durationMilliSeconds * 1000d);
		    }
		    if (timeMicroSeconds < 0)
		    {
			    timeMicroSeconds = 0;
		    }

            // Closest picks the frame nearest the exact time, not only a key frame, which is
            // slower but matches the requested position.
            Bitmap bitmap = retriever.GetFrameAtTime(timeMicroSeconds, Option.Closest);
            retriever.Close();
            retriever.Dispose();

            // When no frame is found this returns a Task holding null.
            if (bitmap is null)
                return Task.FromResult<Stream>(null);

            var memoryStream = new MemoryStream();
            bitmap.Compress(Bitmap.CompressFormat.Jpeg, 100, memoryStream);
            bitmap.Recycle();
            memoryStream.Position = 0;

            return Task.FromResult<Stream>(memoryStream);
        }
    }
}
