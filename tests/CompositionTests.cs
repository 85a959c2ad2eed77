/*
 * Tests IVideoCompostionService.ComposeVideo, reached through DependencyService once the app is
 * started. ffmpeg makes a 2 s test clip that is shown rotated, and it is composed with a trim from
 * 0.5 s to 1.5 s, a 200x200 size bound and a per-frame Skia overlay callback. ffprobe and an
 * ffmpeg decode then check the codecs, frame count, timing, rotation and drawn pixels of the
 * output. Further tests check that audio presence is decided per composition, that cancellation
 * gives null and no file, and that failures reach the caller as the exception inside an
 * AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using TelroVel.Services.Video;
using Xamarin.Forms;
using Xunit;

namespace TelroVel.Tests
{
    // Needs an X server (Xvfb) on $DISPLAY for the GL path.
    public class CompositionTests
    {
        /// <summary>
        /// Created once per process in the temp folder. Files here, the cached clip among them,
        /// outlive a single test.
        /// </summary>
        static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "composition-tests")).FullName;

        /// <summary>
        /// Copies stdout as raw bytes, because the rawvideo decode below is binary. A non-zero exit
        /// code fails the test and shows the tool's stderr.
        /// </summary>
        static byte[] Run(string tool, string args)
        {
            var p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true });
            var output = p.StandardOutput.BaseStream;
            var bytes = new MemoryStream();
            output.CopyTo(bytes);
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, tool + " " + args + ": " + p.StandardError.ReadToEnd());
            return bytes.ToArray();
        }

        /// <summary>320x240, 30 fps, 2 s, H.264 (no B-frames) + AAC, shown rotated by 90 degrees.</summary>
        static string MakeClip()
        {
            var path = Path.Combine(Dir, "clip.mp4");
            // The clip is built only when it is missing, so later tests and later runs reuse it.
            if (!File.Exists(path))
            {
                // ffmpeg 5.1 keeps the rotate tag only when copying streams.
                Run("ffmpeg", $"-v error -f lavfi -i testsrc=size=320x240:rate=30:duration=2 -f lavfi -i sine=frequency=440:duration=2 " +
                    $"-c:v libx264 -bf 0 -pix_fmt yuv420p -c:a aac -y {path}.tmp.mp4");
                // The second pass copies both streams and only adds the 90-degree rotate tag.
                Run("ffmpeg", $"-v error -i {path}.tmp.mp4 -c copy -metadata:s:v rotate=90 -y {path}");
            }
            return path;
        }

        static List<JsonElement> Streams(string path) =>
            JsonDocument.Parse(Run("ffprobe", $"-v error -show_streams -of json {path}")).RootElement.GetProperty("streams").EnumerateArray().ToList();

        /// <summary>
        /// Single throws unless exactly one side-data entry carries a rotation, so a missing
        /// rotation fails loudly.
        /// </summary>
        static int Rotation(JsonElement stream) =>
            stream.GetProperty("side_data_list").EnumerateArray().Single(d => d.TryGetProperty("rotation", out _)).GetProperty("rotation").GetInt32();

        static IVideoCompostionService Service()
        {
            // Starting the app first ensures DependencyService has its registrations before Get.
            AppHost.Start();
            return DependencyService.Get<IVideoCompostionService>();
        }

        static string Compose(string src, string dst, IVideoCompostionService.FrameCallbackDelegate frame, CancellationToken ct,
            List<float> progress = null, List<(int, int)> sizes = null)
        {
            // The fixed arguments are the trim of 0.5 s to 1.5 s and the 200x200 bound. The
            // progress and size callbacks record into the lists only when the caller passes them.
            var task = Service().ComposeVideo(src, dst, frame, p => progress?.Add(p), (w, h) => sizes?.Add((w, h)), ct, 0.5f, 1.5f, 200, 200);
            // A faulted task makes Wait throw an AggregateException, which the error tests rely
            // on. A cancelled composition is instead expected to complete with a null result.
            Assert.True(task.Wait(TimeSpan.FromSeconds(60)), "composition did not finish");
            return task.Result;
        }

        [Fact]
        public void ComposeVideo_DrawsOverlayOverTrimmedScaledVideo()
        {
            var dst = Path.Combine(Dir, "out.mp4");
            File.Delete(dst);
            var times = new List<float>();
            var progress = new List<float>();
            var sizes = new List<(int, int)>();
            using var red = new SKPaint { Color = SKColors.Red };

            var result = Compose(MakeClip(), dst, (surface, t) =>
            {
                times.Add(t);
                surface.Canvas.Clear(SKColors.Transparent);
                // In the 150x200 output, 75x100 is exactly the top-left quarter.
                surface.Canvas.DrawRect(0, 0, 75, 100, red);
            }, CancellationToken.None, progress, sizes);

            Assert.Equal(dst, result);
            // Displayed 240x320 scaled into 200x200 with even sides.
            Assert.Equal(new[] { (150, 200) }, sizes);
            Assert.Equal(1f, progress.Last());
            // Frame times are relative to the trim start, so the source frame at 0.5 s arrives as
            // t of about 0.
            Assert.InRange(times[0], 0f, 0.001f);
            // Each frame time must be strictly later than the one before it.
            Assert.True(times.Zip(times.Skip(1)).All(p => p.Second > p.First), string.Join(",", times));

            var streams = Streams(dst);
            Assert.Equal(new[] { "aac", "hevc" }, streams.Select(s => s.GetProperty("codec_name").GetString()).OrderBy(n => n));
            var video = streams.Single(s => s.GetProperty("codec_type").GetString() == "video");
            Assert.Equal("30/1", video.GetProperty("r_frame_rate").GetString());
            // The duration must be about the trimmed 1 s. At 30 fps, including both ends gives 30
            // + 1 = 31 frames.
            Assert.InRange(double.Parse(video.GetProperty("duration").GetString(), System.Globalization.CultureInfo.InvariantCulture), 0.9, 1.1);
            // 0.5 s to 1.5 s, both ends included.
            Assert.Equal("31", video.GetProperty("nb_frames").GetString());
            // No audio from before the start delays the video.
            Assert.Equal("0.000000", video.GetProperty("start_time").GetString());
            // The output must carry the same rotation hint as the source rather than turning the
            // pixels.
            Assert.Equal(Rotation(Streams(MakeClip())[0]), Rotation(video));

            // ffmpeg applies the rotation hint: a 150x200 frame, red where the callback drew, black elsewhere.
            var rgb = Run("ffmpeg", $"-v error -ss 0.5 -i {dst} -frames:v 1 -f rawvideo -pix_fmt rgb24 -");
            // rgb24 uses 3 bytes per pixel, so one 150x200 frame is 90000 bytes.
            Assert.Equal(150 * 200 * 3, rgb.Length);
            (int R, int G, int B) Pixel(int x, int y) { int i = (y * 150 + x) * 3; return (rgb[i], rgb[i + 1], rgb[i + 2]); }
            // (37, 50) is the centre of the red top-left quarter; the loop checks the centres of
            // the other three quarters. The loose thresholds allow for compression error. Red
            // showing at the top-left after ffmpeg applies the rotation means the overlay is drawn
            // in upright, displayed coordinates.
            var inside = Pixel(37, 50);
            Assert.True(inside.R > 200 && inside.G < 60 && inside.B < 60, inside.ToString());
            foreach (var (x, y) in new[] { (112, 50), (37, 150), (112, 150) })
            {
                var outside = Pixel(x, y);
                Assert.True(outside.R < 40 && outside.G < 40 && outside.B < 40, (x, y) + " " + outside);
            }
        }

        [Fact]
        public void ComposeVideo_ClipWithoutAudioAfterOneWithAudio_GivesNoAudioTrack()
        {
            var silent = Path.Combine(Dir, "silent.mp4");
            // -an with -c copy drops the audio and keeps the same video.
            Run("ffmpeg", $"-v error -i {MakeClip()} -c copy -an -y {silent}");

            Compose(MakeClip(), Path.Combine(Dir, "with-audio.mp4"), (s, t) => { }, CancellationToken.None);
            // The composition with audio runs first, so an audio track carried over from it would
            // show up here.
            var result = Compose(silent, Path.Combine(Dir, "without-audio.mp4"), (s, t) => { }, CancellationToken.None);

            Assert.Equal(new[] { "video" }, Streams(result).Select(s => s.GetProperty("codec_type").GetString()));
        }

        [Fact]
        public void ComposeVideo_CancelledGivesNoOutput_ErrorsReachTheCaller()
        {
            var dst = Path.Combine(Dir, "cancelled.mp4");
            File.Delete(dst);
            using var cts = new CancellationTokenSource();
            int frames = 0;
            // Cancelling on the fifth frame callback must end with a null result and must not
            // leave a partial file.
            Assert.Null(Compose(MakeClip(), dst, (s, t) => { if (++frames == 5) cts.Cancel(); }, cts.Token));
            Assert.False(File.Exists(dst));

            var audio = Path.Combine(Dir, "audio.mp4");
            Run("ffmpeg", $"-v error -f lavfi -i sine=duration=1 -c:a aac -y {audio}");
            // An audio-only input has no video track. The test expects this exact message as the
            // inner exception, and no output file.
            var error = Assert.Throws<AggregateException>(() => Compose(audio, Path.Combine(Dir, "none.mp4"), (s, t) => { }, CancellationToken.None));
            Assert.Equal("Could not find video track", error.InnerException.Message);
            Assert.False(File.Exists(Path.Combine(Dir, "none.mp4")));

            // Turns on the host's encoder failure and turns it off again in finally, so later
            // tests encode normally.
            Stubs.Host.EncoderFails = true;
            try { error = Assert.Throws<AggregateException>(() => Compose(MakeClip(), Path.Combine(Dir, "failed.mp4"), (s, t) => { }, CancellationToken.None)); }
            finally { Stubs.Host.EncoderFails = false; }
            // The codec's own exception is expected to reach the caller unwrapped inside the
            // AggregateException.
            Assert.IsType<Android.Media.MediaCodec.CodecException>(error.InnerException);
        }
    }
}
