// Stand-in for the device's camera: its lenses, and what the camera was asked (bound use cases, recordings, focus) for a test or the example to read and play.
using System;
using System.Collections.Generic;
using System.Linq;
using AndroidX.Camera.Lifecycle;
using AndroidX.Camera.Video;

namespace Stubs
{
    public static partial class Host
    {
        internal sealed class CameraLens
        {
            public int Facing;
            public (int Lower, int Upper)[] FpsRanges;
            public (int Width, int Height, long MinFrameNanos)[] Sizes;
            public string[] Qualities;
        }

        /// <summary>A back lens recording 480p, 720p and 1080p at up to 60 fps and 2160p at 30, and a front lens at 30 fps.</summary>
        internal static readonly CameraLens[] CameraLenses =
        {
            new CameraLens
            {
                Facing = AndroidX.Camera.Core.CameraSelector.LensFacingBack,
                FpsRanges = new[] { (15, 30), (30, 30), (30, 60), (60, 60) },
                Sizes = new[] { (3840, 2160, 33333333L), (1920, 1080, 16666666L), (1280, 720, 16666666L), (720, 480, 16666666L) },
                Qualities = new[] { "UHD", "FHD", "HD", "SD" },
            },
            new CameraLens
            {
                Facing = AndroidX.Camera.Core.CameraSelector.LensFacingFront,
                FpsRanges = new[] { (15, 30), (30, 30) },
                Sizes = new[] { (1920, 1080, 33333333L), (1280, 720, 33333333L), (720, 480, 33333333L) },
                Qualities = new[] { "FHD", "HD", "SD" },
            },
        };

        /// <summary>False: the device has only its back lens.</summary>
        public static bool FrontCameraPresent = true;

        /// <summary>Every recording started: its output file and whether it records audio.</summary>
        public static readonly List<(string File, bool Audio)> CameraRecordings = new List<(string, bool)>();

        /// <summary>The lens with use cases bound (CameraSelector.LensFacing*, -1 when none), the recorder's quality ("HD", "FHD", "UHD") and the target frame rate.</summary>
        public static (int LensFacing, string Quality, int MinFps, int MaxFps) CameraBinding
        {
            get
            {
                var provider = ProcessCameraProvider.Instance;
                var capture = provider.BoundUseCases.OfType<VideoCapture>().LastOrDefault();
                var fps = capture?.TargetFrameRate;
                return (provider.BoundCamera?.LensFacing ?? -1, (capture?.Output as Recorder)?.QualitySelector?.Quality?.ToString(),
                    fps == null ? 0 : (int)fps.Lower, fps == null ? 0 : (int)fps.Upper);
            }
        }

        /// <summary>The last focus and metering action started on a lens: its point and FocusMeteringAction flags.</summary>
        public static (float X, float Y, int Flags)? CameraFocus
        {
            get
            {
                var action = ProcessCameraProvider.Instance.Cameras.SelectMany(c => { lock (c.FocusActions) return c.FocusActions.ToList(); }).LastOrDefault();
                return action == null ? null : (action.Point.X, action.Point.Y, action.Mode);
            }
        }

        static Recording ActiveRecording => ProcessCameraProvider.Instance.BoundUseCases.OfType<VideoCapture>().Select(v => (v.Output as Recorder)?.Active).LastOrDefault(r => r != null);

        /// <summary>The recorder reports the progress of the active recording (a Status event).</summary>
        public static void CameraRecordingProgress(TimeSpan recorded, long bytes) => ActiveRecording?.Progress(recorded.Ticks * 100, bytes);

        /// <summary>The recorder fails: the active recording ends with a Finalize event carrying the error.</summary>
        public static void CameraRecordingFails(int error, string message) => ActiveRecording?.Finish(error, new Java.Lang.RuntimeException(message));

        /// <summary>The id aapt gave a resource of the app (TelroVel.Droid.Resource.&lt;Kind&gt;.&lt;name&gt;).</summary>
        internal static int ResourceId(string kind, string name) =>
            (int)ResourceClass.GetNestedTypes().First(t => t.Name.Equals(kind, StringComparison.OrdinalIgnoreCase)).GetField(name).GetValue(null);
    }
}
