// Stand-in for Mono.Android's Android.App: activity lifecycle, Application, Service, manifest attributes and result codes.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
    public partial class Activity
    {
        Android.Views.Window window;
        public virtual Intent Intent { get; set; }
        public virtual ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;
        public virtual Android.Views.Window Window => window ??= new Android.Views.Window.PhoneWindow();
        public virtual bool IsFinishing { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnStop() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
        [Obsolete] public virtual void OnBackPressed() => Finish();
        /// <summary>
        /// Android's Finish also closes the activity and runs its later lifecycle callbacks; this
        /// stub only sets IsFinishing.
        /// </summary>
        public virtual void Finish() => IsFinishing = true;
        public virtual void StartActivityForResult(Intent intent, int requestCode) => Stubs.Host.StartActivityForResult(this, intent, requestCode);

        internal void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
        internal void PerformStart() => OnStart();
        internal void PerformStop() => OnStop();
        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    public partial class Application
    {
        public static Context Context { get; internal set; }
    }

    public abstract partial class Service
    {
        public abstract IBinder OnBind(Intent intent);
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public virtual void OnDestroy() { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute { }

    public enum Result { Canceled = 0, Ok = -1 }
    [Flags] public enum StartCommandFlags { }
    public enum StartCommandResult { Sticky = 1 }
}

namespace Android.Content.PM
{
    [Flags] public enum ConfigChanges { Orientation = 128, ScreenLayout = 256, ScreenSize = 1024 }
    public enum Permission { Denied = -1, Granted = 0 }
    public enum ScreenOrientation { Unspecified = -1, Portrait = 1 }
}

namespace Android.OS
{
    public interface IBinder : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable { }

    public partial class Environment : Java.Lang.Object
    {
        public static string DirectoryMovies { get; set; } = "Movies";
        /// <summary>
        /// Returns a folder under the host's ExternalStorageDirectory rather than the device's
        /// shared storage.
        /// </summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(System.IO.Path.Combine(Stubs.Host.ExternalStorageDirectory, type));
    }
}

namespace Android.Views
{
    public abstract partial class Window : Java.Lang.Object
    {
        public SoftInput SoftInputMode { get; private set; }
        public virtual void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;
        internal sealed class PhoneWindow : Window { }
    }

    [Flags] public enum SoftInput { AdjustResize = 16 }
}

namespace Android.Util
{
    public partial class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; }
        public int HeightPixels { get; set; }
    }
}

namespace Android
{
    public sealed partial class Resource : Java.Lang.Object
    {
        public sealed partial class Attribute : Java.Lang.Object { public const int ActionBarSize = 16843499; }
    }
}

namespace Java.IO
{
    public partial class File : Java.Lang.Object
    {
        public File(string pathname) { AbsolutePath = System.IO.Path.GetFullPath(pathname); }
        public File(File parent, string child) : this(System.IO.Path.Combine(parent.AbsolutePath, child)) { }
        public virtual string AbsolutePath { get; }
        public virtual string Name => System.IO.Path.GetFileName(AbsolutePath);
        public virtual bool Exists() => System.IO.File.Exists(AbsolutePath) || System.IO.Directory.Exists(AbsolutePath);
        /// <summary>
        /// Java's mkdirs returns false when it cannot create the folder; here
        /// Directory.CreateDirectory throws instead.
        /// </summary>
        public virtual bool Mkdirs()
        {
            if (Exists()) return false;
            System.IO.Directory.CreateDirectory(AbsolutePath);
            return true;
        }
    }
}

namespace Java.Util.Concurrent
{
    public sealed partial class TimeUnit : Java.Lang.Enum
    {
        readonly long nanos;
        TimeUnit(string name, long nanos) : base(name) { this.nanos = nanos; }
        public static TimeUnit Nanoseconds { get; } = new TimeUnit("NANOSECONDS", 1);
        public static TimeUnit Seconds { get; } = new TimeUnit("SECONDS", 1_000_000_000);
        public long ToSeconds(long duration) => nanos >= 1_000_000_000 ? duration * (nanos / 1_000_000_000) : duration / (1_000_000_000 / nanos);
    }
}

namespace Android.Media
{
    public partial class MediaScannerConnection : Java.Lang.Object
    {
        public interface IOnScanCompletedListener : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable { }

        /// <summary>Asks the scanner to index the files; the host keeps the paths it was given.</summary>
        public static void ScanFile(Android.Content.Context context, string[] paths, string[] mimeTypes, IOnScanCompletedListener callback)
        {
            // mimeTypes and callback are ignored and nothing is scanned. Android calls the
            // listener's OnScanCompleted for each path, which never happens in this stub.
            foreach (var p in paths) Stubs.Host.ScannedFiles.Enqueue(p);
        }
    }
}
