// Stand-in for Mono.Android's camera2 metadata (CameraCharacteristics, CaptureRequest, StreamConfigurationMap, CameraManager), Android.Util.Range/Size, Display (View.Display), Configuration, ContextCompat.GetMainExecutor, ContentValues, MediaStore columns and the Java/Guava future and executor interfaces CameraX uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Android.Util
{
    public sealed class Range : Java.Lang.Object
    {
        public Range(Java.Lang.Object lower, Java.Lang.Object upper) { Lower = lower; Upper = upper; }
        public Java.Lang.Object Lower { get; }
        public Java.Lang.Object Upper { get; }
        public override string ToString() => $"[{Lower}, {Upper}]";
    }

    public sealed class Size : Java.Lang.Object
    {
        public Size(int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
        public override string ToString() => $"{Width}x{Height}";
    }
}

namespace Android.Hardware.Camera2
{
    public sealed class CameraManager : Java.Lang.Object { internal CameraManager() { } }

    public sealed class CameraCharacteristics : Java.Lang.Object
    {
        public static Key ScalerStreamConfigurationMap { get; } = new Key("android.scaler.streamConfigurationMap");
        public sealed class Key : Java.Lang.Object { readonly string name; internal Key(string name) { this.name = name; } public override string ToString() => name; }
    }

    public sealed class CaptureRequest : Java.Lang.Object
    {
        public static Key ControlAeTargetFpsRange { get; } = new Key("android.control.aeTargetFpsRange");
        public sealed class Key : Java.Lang.Object { readonly string name; internal Key(string name) { this.name = name; } public override string ToString() => name; }
    }
}

namespace Android.Hardware.Camera2.Params
{
    /// <summary>A lens's output sizes and their minimum frame durations.</summary>
    public sealed class StreamConfigurationMap : Java.Lang.Object
    {
        readonly Stubs.Host.CameraLens lens;
        internal StreamConfigurationMap(Stubs.Host.CameraLens lens) { this.lens = lens; }
        /// <summary>
        /// klass is ignored, so every size of the lens is returned for any output class. Android
        /// lists only the sizes that class supports and gives null for an unsupported class.
        /// </summary>
        public Android.Util.Size[] GetOutputSizes(Java.Lang.Class klass) => lens.Sizes.Select(s => new Android.Util.Size(s.Width, s.Height)).ToArray();
        /// <summary>
        /// A size the lens does not list gives 0 in this stub, whereas Android throws
        /// IllegalArgumentException for it.
        /// </summary>
        public long GetOutputMinFrameDuration(Java.Lang.Class klass, Android.Util.Size size) =>
            lens.Sizes.Where(s => s.Width == size.Width && s.Height == size.Height).Select(s => s.MinFrameNanos).FirstOrDefault();
    }
}

namespace Android.Views
{
    public enum SurfaceOrientation { Rotation0 = 0 }

    public partial class Display : Java.Lang.Object
    {
        /// <summary>
        /// Always Rotation0 in this stub; Android reports the display's current rotation.
        /// </summary>
        public virtual SurfaceOrientation Rotation => SurfaceOrientation.Rotation0;
    }

    public partial class View
    {
        static readonly Display deviceDisplay = new Display();

        /// <summary>The device's one display, held upright.</summary>
        public virtual Display Display => deviceDisplay;
    }
}

namespace Android.Content
{
    public sealed class ContentValues : Java.Lang.Object
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        public ContentValues() { }
        public void Put(string key, string value) => values[key] = value;
    }
}

namespace Android.Provider
{
    public sealed partial class MediaStore : Java.Lang.Object
    {
        public abstract partial class MediaColumns : Java.Lang.Object
        {
            public const string DisplayName = "_display_name";
            public const string MimeType = "mime_type";
        }
    }
}

namespace Java.Util.Concurrent
{
    public interface IExecutor : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable { void Execute(Java.Lang.IRunnable command); }

    public interface IFuture : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable { Java.Lang.Object Get(); }

    public static class IFutureExtensions
    {
        public static Task<Java.Lang.Object> GetAsync(this IFuture self) => Task.FromResult(self.Get());
    }
}

namespace AndroidX.Core.Content
{
    public partial class ContextCompat
    {
        public static Java.Util.Concurrent.IExecutor GetMainExecutor(Android.Content.Context context) => new MainExecutor();

        /// <summary>Runs each command as a message on the main looper.</summary>
        sealed class MainExecutor : Java.Lang.Object, Java.Util.Concurrent.IExecutor
        {
            public void Execute(Java.Lang.IRunnable command) => new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(command.Run);
        }
    }
}

namespace Google.Common.Util.Concurrent
{
    public interface IListenableFuture : Java.Util.Concurrent.IFuture { }

    /// <summary>A future that already holds its value (the stand-in camera answers at once).</summary>
    internal sealed class Future : Java.Lang.Object, IListenableFuture
    {
        readonly Java.Lang.Object value;
        internal Future(Java.Lang.Object value) { this.value = value; }
        public Java.Lang.Object Get() => value;
    }
}

namespace Android.Content.Res
{
    public enum Orientation { Portrait = 1 }

    public sealed partial class Configuration : Java.Lang.Object
    {
        public Orientation Orientation { get; set; }
    }

    public partial class Resources
    {
        /// <summary>The device is held upright.</summary>
        public virtual Configuration Configuration => new Configuration { Orientation = Orientation.Portrait };
    }
}
