// Stand-in for Android.Media.MediaMetadataRetriever: metadata from the own MP4 reader, frames decoded by ffmpeg as PNG.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Android.Graphics;
using SkiaSharp;

namespace Android.Media
{
    public class MediaMetadataRetriever : Java.Lang.Object
    {
        Mp4File mp4;
        Mp4Track video;

        public virtual void SetDataSource(string path)
        {
            try { mp4 = new Mp4File(path); }
            catch (Exception e)
            {
                throw new Java.Lang.RuntimeException("setDataSource failed: " + e.Message);
            }
            video = mp4.Tracks.FirstOrDefault(t => t.IsVideo);
        }

        public virtual string ExtractMetadata(MetadataKey keyCode)
        {
            var inv = CultureInfo.InvariantCulture;
            return keyCode switch
            {
                MetadataKey.Duration => (mp4.DurationUs / 1000).ToString(inv),
                MetadataKey.Date => mp4.CreationTime.ToString("yyyyMMdd'T'HHmmss.fff'Z'", inv),
                MetadataKey.Bitrate when mp4.Duration > 0 => (new FileInfo(mp4.Path).Length * 8000000 / mp4.DurationUs).ToString(inv),
                MetadataKey.CaptureFramerate => mp4.CaptureFps?.ToString("F6", inv),
                MetadataKey.VideoWidth when video != null => (video.SampleEntry[32] << 8 | video.SampleEntry[33]).ToString(inv),
                MetadataKey.VideoHeight when video != null => (video.SampleEntry[34] << 8 | video.SampleEntry[35]).ToString(inv),
                MetadataKey.VideoRotation when video != null => video.Rotation.ToString(inv),
                MetadataKey.VideoFrameCount when video != null => video.Samples.Count.ToString(inv),
                _ => null
            };
        }

        public virtual Bitmap GetFrameAtTime(long timeUs) => GetFrameAtTime(timeUs, Option.ClosestSync);

        /// <summary>
        /// Picks the frame nearest the time (Closest: any frame; ClosestSync: key frames), so a time past the end
        /// gives the last frame, and has ffmpeg decode it. Null when there is no video frame.
        /// </summary>
        public virtual Bitmap GetFrameAtTime(long timeUs, Option option)
        {
            if (video == null || video.Samples.Count == 0) return null;
            var frames = video.Samples.Where(s => option == Option.Closest || s.Sync).Select(s => s.Cts).OrderBy(c => c).ToList();
            long start = video.Samples.Min(s => s.Cts);
            // A negative time is clamped to the first frame here, whereas Android ignores both
            // time and option for a negative time and may return any representative frame.
            long target = start + (long) Math.Round(Math.Max(timeUs, 0) * (double) video.Timescale / 1000000);
            long before = frames.LastOrDefault(c => c <= target, frames[0]), after = frames.FirstOrDefault(c => c >= target, frames[^1]);
            long frame = target - before <= after - target ? before : after;
            var seconds = (video.ToUs(frame - start) / 1e6).ToString("F6", CultureInfo.InvariantCulture);
            var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -ss {seconds} -i \"{mp4.Path}\" -frames:v 1 -f image2pipe -vcodec png -")
                { RedirectStandardOutput = true, RedirectStandardError = true });
            ffmpeg.ErrorDataReceived += (s, e) => { };
            ffmpeg.BeginErrorReadLine();
            var png = new MemoryStream();
            ffmpeg.StandardOutput.BaseStream.CopyTo(png);
            ffmpeg.WaitForExit();
            if (png.Length == 0) return null;
            png.Position = 0;
            var bitmap = SKBitmap.Decode(png);
            return bitmap == null ? null : new Bitmap(bitmap);
        }

        /// <summary>
        /// Close releases nothing here, so the retriever stays usable afterwards, unlike Android,
        /// where close frees it.
        /// </summary>
        public virtual void Close() { }
    }
}
