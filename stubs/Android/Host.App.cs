// Stand-in for the Android system's activity manager and process: boots the app, launches activities, starts services, answers activity results, runs WorkManager jobs.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;

namespace Stubs
{
    public static partial class Host
    {
        static readonly object bootLock = new object();

        /// <summary>Folder the device's storage lives under: the app's files and the shared external storage.</summary>
        public static string Root { get; set; } = Path.Combine(Path.GetTempPath(), "telrovel-device-" + Environment.ProcessId);
        public static string FilesDirectory => Path.Combine(Root, "data", PackageName, "files");
        public static string ExternalStorageDirectory => Path.Combine(Root, "sdcard");
        public static string PackageName { get; set; } = "com.telrovel.app";
        public static float Density { get; set; } = 2.75f;
        public static int HeightPixels { get; set; } = 2400;
        /// <summary>The status bar's height: 24 dp.</summary>
        internal static int StatusBarPixels => (int)(24 * Density + 0.5f);

        public static Application Application { get; private set; }
        public static readonly ConcurrentQueue<Intent> StartedActivities = new ConcurrentQueue<Intent>();
        public static readonly ConcurrentQueue<Intent> StartedServices = new ConcurrentQueue<Intent>();
        public static readonly ConcurrentQueue<string> ScannedFiles = new ConcurrentQueue<string>();
        public static readonly ConcurrentDictionary<Type, Service> RunningServices = new ConcurrentDictionary<Type, Service>();

        /// <summary>What the activity started for a result answers (the user's pick); null leaves it open.</summary>
        public static Func<Intent, (Result Code, Intent Data)> ActivityResultAnswer { get; set; }

        /// <summary>Content the providers know: content Uri -> file and display name.</summary>
        internal static readonly ConcurrentDictionary<string, (string Path, string DisplayName)> Content = new ConcurrentDictionary<string, (string, string)>();
        static int contentIds;

        /// <summary>Makes a file available through a content Uri, as the documents provider does for a picked file.</summary>
        public static Android.Net.Uri AddContent(string path, string displayName)
        {
            var uri = "content://com.android.providers.media.documents/document/video%3A" + Interlocked.Increment(ref contentIds);
            Content[uri] = (path, displayName);
            return Android.Net.Uri.Parse(uri);
        }

        internal static ContentResolver ContentResolver { get; } = new ContentResolver.Default();
        internal static Android.Content.Res.Resources Resources { get; } = new Android.Content.Res.Resources();
        internal static Android.Content.Res.AssetManager Assets { get; } = new Android.Content.Res.AssetManager();

        /// <summary>System services by name, made on first request from the stand-in type Android registers under that name.</summary>
        public static readonly ConcurrentDictionary<string, Java.Lang.Object> SystemServices = new ConcurrentDictionary<string, Java.Lang.Object>();
        static readonly System.Collections.Generic.Dictionary<string, string> serviceTypes = new System.Collections.Generic.Dictionary<string, string>
        {
            ["connectivity"] = "Android.Net.ConnectivityManager", ["wifi"] = "Android.Net.Wifi.WifiManager", ["camera"] = "Android.Hardware.Camera2.CameraManager",
            ["location"] = "Android.Locations.LocationManager", ["storage"] = "Android.OS.Storage.StorageManager", ["storagestats"] = "Android.App.Usage.StorageStatsManager",
            ["phone"] = "Android.Telephony.TelephonyManager", ["autofill"] = "Android.Views.Autofill.AutofillManager",
        };

        internal static Java.Lang.Object SystemService(string name) => SystemServices.GetOrAdd(name, n =>
            serviceTypes.TryGetValue(n, out var type) ? (Java.Lang.Object)Activator.CreateInstance(typeof(Host).Assembly.GetType(type), true) : null);

        internal static Java.Lang.Object SystemService(Type type) => SystemService(serviceTypes.FirstOrDefault(s => s.Value == type.FullName).Key ?? type.FullName);

        /// <summary>Starts the app's process: the main looper (with its SynchronizationContext) and the Application.</summary>
        public static Application Boot()
        {
            lock (bootLock)
            {
                if (Application != null) return Application;
                Android.OS.Looper.PrepareMainLooper();
                RunOnMain(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new MainContext());
                    Application = new Application();
                    Application.Context = Application;
                });
                return Application;
            }
        }

        /// <summary>Creates the activity with its intent and runs OnCreate on the main looper, waiting for its async work to end.</summary>
        public static Activity Create(Type activityType, Intent intent)
        {
            Boot();
            var errors = Errors.Count;
            var launch = new MainContext();
            Activity activity = null;
            RunOnMain(() =>
            {
                activity = (Activity)Activator.CreateInstance(activityType);
                activity.Intent = intent;
                var main = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(launch);
                try { activity.PerformCreate(null); }
                finally { SynchronizationContext.SetSynchronizationContext(main); }
            });
            if (!launch.Idle.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException(activityType.Name + ".OnCreate did not finish");
            RunOnMain(() => { });
            if (Errors.Count > errors) throw new AggregateException(activityType.Name + ".OnCreate failed", Errors.Skip(errors));
            return activity;
        }

        public static void Start(Activity activity) => RunOnMain(activity.PerformStart);
        /// <summary>Stops the activity, as the Home button does.</summary>
        public static void Stop(Activity activity) => RunOnMain(activity.PerformStop);

        /// <summary>Launches an activity as the launcher does: OnCreate, OnStart.</summary>
        public static Activity Launch(Type activityType, Intent intent)
        {
            var activity = Create(activityType, intent);
            Start(activity);
            return activity;
        }

        internal static void StartActivity(Context context, Intent intent) => StartedActivities.Enqueue(intent);

        internal static void StartActivityForResult(Activity activity, Intent intent, int requestCode)
        {
            StartedActivities.Enqueue(intent);
            var answer = ActivityResultAnswer;
            if (answer != null)
                new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(() => { var (code, data) = answer(intent); activity.PerformActivityResult(requestCode, code, data); });
        }

        static int startIds;

        /// <summary>Starts the service the intent names (created once) and runs its OnStartCommand on the main looper.</summary>
        internal static ComponentName StartService(Context context, Intent intent)
        {
            StartedServices.Enqueue(intent);
            var startId = Interlocked.Increment(ref startIds);
            new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(() =>
                RunningServices.GetOrAdd(intent.Component.Class, t => (Service)Activator.CreateInstance(t)).OnStartCommand(intent, 0, startId));
            return intent.Component;
        }

        /// <summary>The main thread's SynchronizationContext: posts to the main looper; counts async void operations started under it.</summary>
        sealed class MainContext : SynchronizationContext
        {
            int operations;
            public readonly ManualResetEventSlim Idle = new ManualResetEventSlim(true);
            public override void Post(SendOrPostCallback d, object state) => new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => RunOnMain(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
            public override void OperationStarted() { if (Interlocked.Increment(ref operations) == 1) Idle.Reset(); }
            public override void OperationCompleted() { if (Interlocked.Decrement(ref operations) == 0) Idle.Set(); }
        }
    }
}
