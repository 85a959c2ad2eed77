// Stand-in for AndroidX CameraX (core, camera2 interop, lifecycle, video, view) over the device's lenses in Stubs.Host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Common.Util.Concurrent;
using Java.Util.Concurrent;
using Range = Android.Util.Range;

namespace AndroidX.Core.Util
{
    public interface IConsumer : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable { void Accept(Java.Lang.Object t); }
}

namespace AndroidX.Camera.Core
{
    public interface ICamera : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable { ICameraControl CameraControl { get; } }

    public interface ICameraInfo : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable
    {
        int LensFacing { get; }
        ICollection<Range> SupportedFrameRateRanges { get; }
    }

    public interface ICameraControl : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable { IListenableFuture StartFocusAndMetering(FocusMeteringAction p0); }

    /// <summary>One lens: its info and control, keeping what it was asked.</summary>
    internal sealed class LensCamera : Java.Lang.Object, ICamera, ICameraInfo, ICameraControl
    {
        internal readonly Stubs.Host.CameraLens Lens;
        internal readonly List<FocusMeteringAction> FocusActions = new List<FocusMeteringAction>();
        internal readonly List<Camera2.InterOp.CaptureRequestOptions> RequestOptions = new List<Camera2.InterOp.CaptureRequestOptions>();
        internal LensCamera(Stubs.Host.CameraLens lens) { Lens = lens; }
        public ICameraControl CameraControl => this;
        public int LensFacing => Lens.Facing;
        public ICollection<Range> SupportedFrameRateRanges => Lens.FpsRanges.Select(r => new Range(r.Lower, r.Upper)).ToList();
        /// <summary>
        /// Nothing is focused or metered. The action is only recorded, and the returned future is
        /// already done with a null result instead of a focus result.
        /// </summary>
        public IListenableFuture StartFocusAndMetering(FocusMeteringAction p0) { lock (FocusActions) FocusActions.Add(p0); return new Future(null); }
    }

    public sealed class CameraSelector : Java.Lang.Object
    {
        public const int LensFacingFront = 0;
        public const int LensFacingBack = 1;
        internal readonly int LensFacing;
        CameraSelector(int lensFacing) { LensFacing = lensFacing; }
        public static CameraSelector DefaultBackCamera { get; } = new CameraSelector(LensFacingBack);
        public static CameraSelector DefaultFrontCamera { get; } = new CameraSelector(LensFacingFront);
    }

    public class MeteringPoint : Java.Lang.Object { internal float X, Y; }

    /// <summary>The stand-in's metering space is the view's pixel space.</summary>
    public class MeteringPointFactory : Java.Lang.Object
    {
        public MeteringPoint CreatePoint(float x, float y) => new MeteringPoint { X = x, Y = y };
    }

    public class FocusMeteringAction : Java.Lang.Object
    {
        public const int FlagAf = 1;
        public const int FlagAe = 2;
        internal MeteringPoint Point;
        internal int Mode;

        public class Builder : Java.Lang.Object
        {
            readonly FocusMeteringAction action = new FocusMeteringAction();
            public Builder(MeteringPoint point, int meteringMode) { action.Point = point; action.Mode = meteringMode; }
            /// <summary>
            /// The duration is ignored, so actions never auto-cancel.
            /// </summary>
            public virtual Builder SetAutoCancelDuration(long duration, TimeUnit timeUnit) => this;
            public virtual FocusMeteringAction Build() => action;
        }
    }

    public abstract class UseCase : Java.Lang.Object { internal Range TargetFrameRate; }

    public class Preview : UseCase
    {
        internal ISurfaceProvider SurfaceProvider;
        public void SetSurfaceProvider(ISurfaceProvider surfaceProvider) => SurfaceProvider = surfaceProvider;

        public interface ISurfaceProvider : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable { }

        public class Builder : Java.Lang.Object
        {
            readonly Preview preview = new Preview();
            /// <summary>
            /// Resolution and rotation are ignored; only the target frame rate is kept.
            /// </summary>
            public Builder SetResolutionSelector(ResolutionSelector.ResolutionSelector resolutionSelector) => this;
            public Builder SetTargetRotation(int rotation) => this;
            public Builder SetTargetFrameRate(Range targetFrameRate) { preview.TargetFrameRate = targetFrameRate; return this; }
            public Preview Build() => preview;
        }
    }
}

namespace AndroidX.Camera.Core.ResolutionSelector
{
    public class AspectRatioStrategy : Java.Lang.Object { public static AspectRatioStrategy Ratio169FallbackAutoStrategy { get; } = new AspectRatioStrategy(); }

    public class ResolutionSelector : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            public Builder SetAspectRatioStrategy(AspectRatioStrategy aspectRatioStrategy) => this;
            public ResolutionSelector Build() => new ResolutionSelector();
        }
    }
}

namespace AndroidX.Camera.Camera2.InterOp
{
    using AndroidX.Camera.Core;

    public class Camera2CameraInfo : Java.Lang.Object
    {
        LensCamera camera;
        public static Camera2CameraInfo From(ICameraInfo cameraInfo) => new Camera2CameraInfo { camera = (LensCamera)cameraInfo };
        /// <summary>
        /// Only the stream configuration map is answered; any other key gives null. From throws
        /// InvalidCastException for camera info not made by this stub.
        /// </summary>
        public Java.Lang.Object GetCameraCharacteristic(Android.Hardware.Camera2.CameraCharacteristics.Key key) =>
            key == Android.Hardware.Camera2.CameraCharacteristics.ScalerStreamConfigurationMap ? new Android.Hardware.Camera2.Params.StreamConfigurationMap(camera.Lens) : null;
    }

    public class Camera2CameraControl : Java.Lang.Object
    {
        LensCamera camera;
        public static Camera2CameraControl From(ICameraControl cameraControl) => new Camera2CameraControl { camera = (LensCamera)cameraControl };
        public IListenableFuture AddCaptureRequestOptions(CaptureRequestOptions bundle) { lock (camera.RequestOptions) camera.RequestOptions.Add(bundle); return new Future(null); }
    }

    public class CaptureRequestOptions : Java.Lang.Object
    {
        internal readonly Dictionary<Android.Hardware.Camera2.CaptureRequest.Key, Java.Lang.Object> Options = new Dictionary<Android.Hardware.Camera2.CaptureRequest.Key, Java.Lang.Object>();

        public class Builder : Java.Lang.Object
        {
            readonly CaptureRequestOptions options = new CaptureRequestOptions();
            public Builder SetCaptureRequestOption(Android.Hardware.Camera2.CaptureRequest.Key key, Java.Lang.Object value) { options.Options[key] = value; return this; }
            public CaptureRequestOptions Build() => options;
        }
    }
}

namespace AndroidX.Camera.Lifecycle
{
    using AndroidX.Camera.Core;

    /// <summary>The process's camera provider: the device's lenses and the use cases bound to one of them.</summary>
    public sealed class ProcessCameraProvider : Java.Lang.Object
    {
        internal static readonly ProcessCameraProvider Instance = new ProcessCameraProvider();
        internal readonly List<LensCamera> Cameras = Stubs.Host.CameraLenses.Select(l => new LensCamera(l)).ToList();
        internal LensCamera BoundCamera;
        internal List<UseCase> BoundUseCases = new List<UseCase>();

        public static IListenableFuture GetInstance(Android.Content.Context context) => new Future(Instance);

        /// <summary>
        /// Front-facing lenses are listed only when Stubs.Host.FrontCameraPresent is set; back
        /// lenses are always listed.
        /// </summary>
        public IList<ICameraInfo> AvailableCameraInfos => Cameras.Where(c => c.LensFacing == CameraSelector.LensFacingBack || Stubs.Host.FrontCameraPresent).Cast<ICameraInfo>().ToList();

        public ICamera BindToLifecycle(AndroidX.Lifecycle.ILifecycleOwner lifecycleOwner, CameraSelector cameraSelector, params UseCase[] useCases)
        {
            // The lifecycle owner is ignored and never unbinds anything. When no lens faces the
            // selected way, First throws InvalidOperationException rather than CameraX's
            // IllegalArgumentException.
            var camera = Cameras.First(c => c.LensFacing == cameraSelector.LensFacing);
            if (useCases.Length > 0)
            {
                BoundCamera = camera;
                // Use cases pile up across calls, repeats included, until UnbindAll.
                BoundUseCases.AddRange(useCases);
            }
            return camera;
        }

        public void UnbindAll() { BoundCamera = null; BoundUseCases = new List<UseCase>(); }
    }
}

namespace AndroidX.Camera.Video
{
    using AndroidX.Camera.Core;

    public class Quality : Java.Lang.Object
    {
        readonly string name;
        Quality(string name) { this.name = name; }
        internal static Quality Sd { get; } = new Quality("SD");
        public static Quality Hd { get; } = new Quality("HD");
        public static Quality Fhd { get; } = new Quality("FHD");
        public static Quality Uhd { get; } = new Quality("UHD");
        public override string ToString() => name;
    }

    public class QualitySelector : Java.Lang.Object
    {
        internal Quality Quality;
        public static QualitySelector From(Quality quality) => new QualitySelector { Quality = quality };
        public static IList<Quality> GetSupportedQualities(ICameraInfo cameraInfo) =>
            new[] { Quality.Uhd, Quality.Fhd, Quality.Hd, Quality.Sd }.Where(q => ((LensCamera)cameraInfo).Lens.Qualities.Contains(q.ToString())).ToList();
    }

    public interface IVideoOutput : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable { }

    public class OutputOptions : Java.Lang.Object { }

    public class FileOutputOptions : OutputOptions
    {
        internal string Path;

        public class Builder : Java.Lang.Object
        {
            readonly string path;
            public Builder(Java.IO.File file) { path = file.AbsolutePath; }
            public FileOutputOptions Build() => new FileOutputOptions { Path = path };
        }
    }

    /// <summary>Records into the output file (left empty: the stand-in lens gives no frames) and reports to the listener.</summary>
    public class Recorder : Java.Lang.Object, IVideoOutput
    {
        internal QualitySelector QualitySelector;
        internal Recording Active;

        public PendingRecording PrepareRecording(Android.Content.Context context, FileOutputOptions fileOutputOptions) => new PendingRecording { Recorder = this, Options = fileOutputOptions };

        public class Builder : Java.Lang.Object
        {
            readonly Recorder recorder = new Recorder();
            public Builder SetQualitySelector(QualitySelector qualitySelector) { recorder.QualitySelector = qualitySelector; return this; }
            public Recorder Build() => recorder;
        }
    }

    public class PendingRecording : Java.Lang.Object
    {
        internal Recorder Recorder;
        internal FileOutputOptions Options;
        internal bool AudioEnabled;

        public PendingRecording WithAudioEnabled() { AudioEnabled = true; return this; }

        public Recording Start(IExecutor listenerExecutor, AndroidX.Core.Util.IConsumer listener)
        {
            if (Recorder.Active != null) throw new Java.Lang.IllegalStateException("A recording is already in progress.");
            // The output file is created empty and stays that way. Only the start is reported
            // here; Status events come only from Progress calls.
            File.WriteAllBytes(Options.Path, Array.Empty<byte>());
            var recording = Recorder.Active = new Recording { Recorder = Recorder, executor = listenerExecutor, listener = listener };
            lock (Stubs.Host.CameraRecordings) Stubs.Host.CameraRecordings.Add((Options.Path, AudioEnabled));
            recording.Send(new VideoRecordEvent.Start { RecordingStats = recording.Stats });
            return recording;
        }
    }

    public class Recording : Java.Lang.Object
    {
        internal Recorder Recorder;
        internal IExecutor executor;
        internal AndroidX.Core.Util.IConsumer listener;
        internal RecordingStats Stats = new RecordingStats();

        internal void Send(VideoRecordEvent ev) => executor.Execute(new Runnable { Action = () => listener.Accept(ev) });

        internal void Progress(long durationNanos, long bytes)
        {
            Stats = new RecordingStats { RecordedDurationNanos = durationNanos, NumBytesRecorded = bytes };
            Send(new VideoRecordEvent.Status { RecordingStats = Stats });
        }

        internal void Finish(int error, Java.Lang.Throwable cause)
        {
            // Only the active recording finalizes, so a second Stop sends nothing.
            if (Recorder.Active != this) return;
            Recorder.Active = null;
            Send(new VideoRecordEvent.Finalize { RecordingStats = Stats, Error = error, Cause = cause });
        }

        public void Stop() => Finish(VideoRecordEvent.Finalize.ErrorNone, null);

        sealed class Runnable : Java.Lang.Object, Java.Lang.IRunnable
        {
            internal Action Action;
            public void Run() => Action();
        }
    }

    public class RecordingStats : Java.Lang.Object
    {
        public long NumBytesRecorded { get; internal set; }
        public long RecordedDurationNanos { get; internal set; }
        public override string ToString() => $"{RecordedDurationNanos} ns, {NumBytesRecorded} bytes";
    }

    public abstract class VideoRecordEvent : Java.Lang.Object
    {
        public virtual RecordingStats RecordingStats { get; internal set; }

        public sealed class Start : VideoRecordEvent { public override string ToString() => "Start"; }
        public sealed class Status : VideoRecordEvent { public override string ToString() => "Status"; }

        public sealed class Finalize : VideoRecordEvent
        {
            public const int ErrorNone = 0;
            public int Error { get; internal set; }
            public Java.Lang.Throwable Cause { get; internal set; }
            public bool HasError => Error != ErrorNone;
            public override string ToString() => HasError ? $"Finalize (error {Error})" : "Finalize";
        }
    }

    public class VideoCapture : UseCase
    {
        public Java.Lang.Object Output { get; private set; }

        public class Builder : Java.Lang.Object
        {
            readonly VideoCapture capture = new VideoCapture();
            public Builder(Java.Lang.Object videoOutput) { capture.Output = videoOutput; }
            public Builder SetTargetFrameRate(Range targetFrameRate) { capture.TargetFrameRate = targetFrameRate; return this; }
            public Java.Lang.Object Build() => capture;
        }
    }
}

namespace AndroidX.Camera.View
{
    public class PreviewView : Android.Widget.FrameLayout
    {
        public PreviewView(Android.Content.Context context) : base(context) { }
        public AndroidX.Camera.Core.MeteringPointFactory MeteringPointFactory { get; } = new AndroidX.Camera.Core.MeteringPointFactory();
        public AndroidX.Camera.Core.Preview.ISurfaceProvider SurfaceProvider { get; } = new Provider();
        /// <summary>
        /// The provider is empty and supplies no surface, so nothing is drawn into the view.
        /// </summary>
        sealed class Provider : Java.Lang.Object, AndroidX.Camera.Core.Preview.ISurfaceProvider { }
    }
}
