/*
 * Tests IVideoMetadataGenerator and IVideoJoinService, both reached through DependencyService once
 * the app is started. Clip builds ffmpeg test clips and caches them by name in a temp folder, and
 * Probe reads facts back through ffprobe JSON. Metadata tests check duration, size, rotation,
 * frame rate, recording date and a JPEG thumbnail; a frame test compares extracted frames by
 * colour difference. Join tests check which clips may be joined, the joined file's tracks,
 * duration, rotation and timestamps, and that a cancelled or failed join leaves no file behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using SkiaSharp;
using TelroVel.Interfaces;
using TelroVel.Services.Video;
using Xamarin.Forms;
using Xunit;

namespace TelroVel.Tests
{
    public class MediaTests
    {
        static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "media-tests")).FullName;

        /// <summary>
        /// Reads stdout asynchronously while reading stderr to the end, so a full pipe on either
        /// side cannot stall the tool. A non-zero exit code fails the test and shows the stderr
        /// text.
        /// </summary>
        static string Run(string tool, string args)
        {
            var p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true });
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, tool + " " + args + ": " + error);
            return output.Result;
        }

        /// <summary>A 320x240 30 fps H.264 + AAC clip made by ffmpeg (extra: more output options); rotated ones are remuxed with a rotate tag.</summary>
        static string Clip(string name, int seconds, string extra = "", int rotate = 0, string size = "320x240")
        {
            var path = Path.Combine(Dir, name + ".mp4");
            // Clips are cached by name only: a later call with the same name returns the existing
            // file whatever the other arguments are.
            if (File.Exists(path)) return path;
            var src = rotate == 0 ? path : path + ".src.mp4";
            // -t sets the clip length, because the lavfi sources run without end.
            Run("ffmpeg", $"-v error -f lavfi -i testsrc=size={size}:rate=30 -f lavfi -i sine=frequency=440 -c:v libx264 -pix_fmt yuv420p -c:a aac -t {seconds} {extra} -y {src}");
            // ffmpeg 5.1 keeps the rotate tag only when copying streams.
            if (rotate != 0) Run("ffmpeg", $"-v error -i {src} -c copy -metadata:s:v:0 rotate={rotate} -y {path}");
            return path;
        }

        static T Get<T>() where T : class
        {
            AppHost.Start();
            // Starting the app first ensures DependencyService has its registrations before Get.
            return DependencyService.Get<T>();
        }

        static JsonElement Probe(string path, string entries) =>
            JsonDocument.Parse(Run("ffprobe", $"-v error -show_entries {entries} -of json {path}")).RootElement;

        static SKBitmap Decode(Stream jpeg)
        {
            var bytes = new MemoryStream();
            jpeg.CopyTo(bytes);
            // Every returned stream must begin with the JPEG start-of-image marker before it is
            // decoded.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, bytes.ToArray().Take(2));
            return SKBitmap.Decode(bytes.ToArray());
        }

        // Mean colour difference over every 97th pixel.
        static double Difference(SKBitmap a, SKBitmap b) =>
            Enumerable.Range(0, a.Width * a.Height / 97).Select(i => (a.GetPixel(i * 97 % a.Width, i * 97 / a.Width), b.GetPixel(i * 97 % a.Width, i * 97 / a.Width)))
                .Average(p => Math.Abs(p.Item1.Red - p.Item2.Red) + Math.Abs(p.Item1.Green - p.Item2.Green) + Math.Abs(p.Item1.Blue - p.Item2.Blue));

        [Fact]
        public async Task GenerateMetadataReadsDurationSizeFrameRateDateAndThumbnail()
        {
            var clip = Clip("dated", 2, "-metadata creation_time=2024-05-06T07:08:09Z");
            var metadata = await Get<IVideoMetadataGenerator>().GenerateMetadata(clip);

            // Compared to three decimal places.
            Assert.Equal(2f, metadata.Duration, 3);
            Assert.Equal((320, 240, 0), (metadata.Width, metadata.Height, metadata.Rotation));
            // No capture frame rate is stored, so it comes from 60 frames over 2 s.
            Assert.Equal(30f, metadata.FrameRate, 3);
            // Compared in UTC, so the local time zone of the machine cannot change the result.
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), metadata.RecordedOn.Value.ToUniversalTime());
            var thumbnail = Decode(metadata.ThumbnailStream);
            // The thumbnail must be full size, 320x240.
            Assert.Equal((320, 240), (thumbnail.Width, thumbnail.Height));

            // A capture frame rate as Android stores it (a float under com.android.capture.fps), read where the decimal mark is a comma.
            var captured = Clip("captured", 1, "-movflags use_metadata_tags -metadata com.android.capture.fps=ABCD");
            var bytes = File.ReadAllBytes(captured);
            int at = bytes.AsSpan().IndexOf("ABCD"u8);
            if (at >= 0)
            {
                bytes[at - 5] = 23;
                // Writes 29.97 as a big-endian float over the four marker bytes.
                System.Buffers.Binary.BinaryPrimitives.WriteSingleBigEndian(bytes.AsSpan(at), 29.97f);
                File.WriteAllBytes(captured, bytes);
            }
            var culture = CultureInfo.CurrentCulture;
            // The culture is switched only for this call and restored in finally.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { Assert.Equal(29.97f, (await Get<IVideoMetadataGenerator>().GenerateMetadata(captured)).FrameRate, 3); }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public async Task GenerateMetadataSwapsWidthAndHeightOfAQuarterTurnedVideo()
        {
            var clip = Clip("rotated", 1, rotate: 90);
            var metadata = await Get<IVideoMetadataGenerator>().GenerateMetadata(clip);

            // ffprobe gives the matrix's turn counter-clockwise; Android counts it clockwise.
            var ccw = (int) Probe(clip, "stream_side_data=rotation").GetProperty("streams")[0].GetProperty("side_data_list")[0].GetProperty("rotation").GetDouble();
            // Converts ffprobe's count to Android's; ccw = -90, for example, gives (360 + 90) %
            // 360 = 90. Width and height are expected swapped to the upright 240x320.
            Assert.Equal(((360 - ccw) % 360, 240, 320), (metadata.Rotation, metadata.Width, metadata.Height));
            var thumbnail = Decode(metadata.ThumbnailStream);
            // The thumbnail must be upright, at 240x320.
            Assert.Equal((240, 320), (thumbnail.Width, thumbnail.Height));
        }

        [Fact]
        public async Task GetFrameAtTimeGivesTheFrameTheLastFramePastTheEndAndNullWithoutVideo()
        {
            var clip = Clip("plain", 2);
            var generator = Get<IVideoMetadataGenerator>();
            var atOne = Decode(await generator.GetFrameAtTime(clip, TimeSpan.FromSeconds(1)));
            // Asks for 10 s of a 2 s clip.
            var pastEnd = Decode(await generator.GetFrameAtTime(clip, TimeSpan.FromSeconds(10)));
            var png = Path.Combine(Dir, "last.png");
            // Frame 59 is the last of the 60 frames in 2 s at 30 fps. The backslash escapes the
            // comma inside the filter expression.
            Run("ffmpeg", $"-v error -i {clip} -vf select=eq(n\\,59) -frames:v 1 -y {png}");
            var last = SKBitmap.Decode(png);

            Assert.Equal((320, 240), (atOne.Width, atOne.Height));
            Assert.True(Difference(pastEnd, last) < 12, "past the end gives the last frame");
            // The test pattern changes over time, so the frame at 1 s must differ clearly from the
            // last one.
            Assert.True(Difference(atOne, last) > 12, "the frame at 1 s is not the last one");

            var audio = Path.Combine(Dir, "audio.m4a");
            Run("ffmpeg", $"-v error -f lavfi -i sine=frequency=440 -c:a aac -t 1 -y {audio}");
            // An audio-only file gives null rather than an error.
            Assert.Null(await generator.GetFrameAtTime(audio, TimeSpan.FromSeconds(0.5)));
        }

        [Fact]
        public void ClipsCanBeJoinedOnlyWithTheSameSizeAndTracks()
        {
            var join = Get<IVideoJoinService>();
            var two = Clip("plain", 2);
            var one = Clip("short", 1);
            // Clips of different length may be joined if size and tracks match.
            Assert.True(join.VideoFilesCanBeJoined(new[] { two, one }));
            Assert.False(join.VideoFilesCanBeJoined(new[] { two, Clip("small", 1, size: "160x120") }));
            // A clip without audio cannot be joined to one with audio.
            Assert.False(join.VideoFilesCanBeJoined(new[] { two, Clip("silent", 1, "-an") }));
        }

        [Fact]
        public async Task JoinWritesBothClipsOneAfterTheOther()
        {
            var first = Clip("rotated2", 2, rotate: 90);
            var second = Clip("rotated", 1, rotate: 90);
            var dst = Path.Combine(Dir, "joined.mp4");
            var progress = new List<float>();
            await Get<IVideoJoinService>().JoinVideoFilesAsync(new[] { first, second }, dst, progress.Add, CancellationToken.None);

            var streams = Probe(dst, "stream=codec_type,duration:stream_side_data=rotation").GetProperty("streams").EnumerateArray().ToList();
            // The joined file must hold a video stream followed by an audio stream.
            Assert.Equal(new[] { "video", "audio" }, streams.Select(s => s.GetProperty("codec_type").GetString()));
            double Duration(string path) => double.Parse(Probe(path, "format=duration").GetProperty("format").GetProperty("duration").GetString());
            // The video length must equal the sum of both clip lengths to two decimals.
            Assert.Equal(Duration(first) + Duration(second), double.Parse(streams[0].GetProperty("duration").GetString()), 2);
            var rotation = Probe(first, "stream_side_data=rotation").GetProperty("streams")[0].GetProperty("side_data_list")[0].GetProperty("rotation").GetDouble();
            // The rotation of the first clip must carry over to the output.
            Assert.Equal(rotation, streams[0].GetProperty("side_data_list")[0].GetProperty("rotation").GetDouble());

            // The second clip's 30 frames follow the first's 60, shifted by its 2 s.
            var pts = Probe(dst, "packet=pts_time -select_streams v").GetProperty("packets").EnumerateArray()
                .Select(p => double.Parse(p.GetProperty("pts_time").GetString())).OrderBy(t => t).ToList();
            // 60 frames from the 2 s clip plus 30 from the 1 s clip gives 90.
            Assert.Equal(90, pts.Count);
            // The first packet of the second clip, the 61st after sorting, lies 2.0 s after the
            // first packet.
            Assert.Equal(2.0, pts[60] - pts[0], 3);
            // Progress must start below 0.1 and reach at least 0.99.
            Assert.True(progress.First() < 0.1 && progress.Max() >= 0.99, string.Join(" ", progress));
        }

        [Fact]
        public async Task AFailedOrCancelledJoinLeavesNoOutput()
        {
            var join = Get<IVideoJoinService>();
            var clip = Clip("plain", 2);
            var cancel = new CancellationTokenSource();
            var dst = Path.Combine(Dir, "cancelled.mp4");
            // Cancels once progress passes 0.3. The join is expected to complete without throwing
            // and to remove its partial output.
            await join.JoinVideoFilesAsync(new[] { clip, Clip("short", 1) }, dst, p => { if (p > 0.3) cancel.Cancel(); }, cancel.Token);
            Assert.True(cancel.IsCancellationRequested);
            Assert.False(File.Exists(dst));

            var text = Path.Combine(Dir, "notes.txt");
            File.WriteAllText(text, "not a video");
            dst = Path.Combine(Dir, "failed.mp4");
            // Cleared so that the single-error assert below counts only this join.
            Crashes.TrackedErrors.Clear();

            await Assert.ThrowsAnyAsync<Exception>(() => join.JoinVideoFilesAsync(new[] { clip, text }, dst, p => { }, CancellationToken.None));
            // The failure must also be reported to Crashes exactly once, as a Java
            // RuntimeException.
            Assert.IsType<Java.Lang.RuntimeException>(Assert.Single(Crashes.TrackedErrors));
            Assert.False(File.Exists(dst));
        }
    }
}
