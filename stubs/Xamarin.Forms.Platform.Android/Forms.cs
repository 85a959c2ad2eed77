// Working replacement for Xamarin.Forms.Platform.Android's Forms.Init, ExportRendererAttribute and platform services (Device.PlatformServices on the stand-in main looper).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }

    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Looper.PrepareMainLooper();
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo(activity);
            // The idiom is fixed to phone, whereas Xamarin.Forms picks tablet on screens whose
            // smallest width is at least 600 dp.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            // Registers ExportRenderer attributes, ExportEffect/ResolutionGroupName and Dependency attributes of the loaded assemblies.
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    class AndroidDeviceInfo : DeviceInfo
    {
        readonly Context context;
        /// <summary>
        /// Orientation stays portrait here; Xamarin.Forms updates it from the device configuration
        /// when it changes.
        /// </summary>
        public AndroidDeviceInfo(Context context) { this.context = context; CurrentOrientation = DeviceOrientation.Portrait; }
        public override Size PixelScreenSize => new Size(Stubs.Host.WidthPixels, context.Resources.DisplayMetrics.HeightPixels);
        public override Size ScaledScreenSize => new Size(PixelScreenSize.Width / ScalingFactor, PixelScreenSize.Height / ScalingFactor);
        public override double ScalingFactor => context.Resources.DisplayMetrics.Density;
    }

    class AndroidPlatformServices : IPlatformServices
    {
        readonly Handler handler = new Handler(Looper.MainLooper);

        public bool IsInvokeRequired => Looper.MyLooper() != Looper.MainLooper;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// Always light, unlike Xamarin.Forms, which reads the night mode of the current
        /// configuration.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => handler.Post(action);

        public Ticker CreateTicker() => new LooperTicker(handler);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        /// <summary>
        /// targetElementType and useOldSizes are ignored and each size is a fixed number, whereas
        /// Xamarin.Forms uses useOldSizes to choose between fixed sizes and sizes taken from the
        /// theme's text appearances.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new System.Net.Http.HttpClient().GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        /// <summary>
        /// Throws here, unlike Xamarin.Forms, which starts an activity to view the URI.
        /// </summary>
        public void OpenUriAction(Uri uri) => throw new NotSupportedException();

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            handler.PostDelayed(() => { if (callback()) StartTimer(interval, callback); }, (long)interval.TotalMilliseconds);
        }

        public void QuitApplication() => throw new NotSupportedException();

        // The stand-in widgets draw nothing, so a native control asks for no room of its own.
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));
    }

    class LooperTicker : Ticker
    {
        readonly Handler handler;
        Timer timer;
        public LooperTicker(Handler handler) { this.handler = handler; }
        protected override void EnableTimer() => timer = new Timer(_ => handler.Post(() => SendSignals(-1)), null, 0, 16);
        protected override void DisableTimer() { timer?.Dispose(); timer = null; }
    }
}
