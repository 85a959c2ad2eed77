/*
 * Android entry activity that starts the Xamarin.Forms app and supplies the platform services it
 * needs. OnCreate sets up the libraries, registers Android implementations in DependencyService
 * before LoadApplication, wires a message to a started service and schedules a periodic background
 * worker. Permission and activity results are forwarded back into the shared app;
 * StartAsyncActivityAndWaitResult turns the activity-result callback into an awaitable task.
 * NetworkConfigurator joins a Wi-Fi network through a ConnectivityManager request, waits on a
 * semaphore until its NetworkConfiguratorCallback reports, then binds the process to that network.
 * It keeps the registered callback in a field so a later attempt or a disconnect can release it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Provider;
using Android.Graphics;

using AndroidX.Work;

using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE;
using TelroVel.BackgroudProcess.Messages;
using TelroVel.Interfaces;

namespace TelroVel.Droid
{
    /// <summary>
    /// The listed configuration changes are handled without recreating the activity, so rotation or
    /// a screen resize does not run OnCreate again.
    /// </summary>
    [Activity(Label = "TelroVel", MainLauncher = true,
              Icon = "@mipmap/icon",
              Theme = "@style/MainTheme",
              ScreenOrientation = ScreenOrientation.Portrait,
              ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.ScreenLayout)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        private Services.PermissionsService permissionsService;

        /// <summary>
        /// Points at the most recently created activity. It is null until the first OnCreate runs.
        /// </summary>
        internal static MainActivity Instance
        {
            get;
            private set;
        }

        public const int REQUESTCODE_MEDIAPICKER = 1001;

        /// <summary>
        /// Starts as true and is cleared whenever the activity is created or started. Nothing in
        /// this class sets it back to true.
        /// </summary>
        public static bool IsPerformBackgroundFetch = true;

        /// <summary>
        /// A multicast delegate raised by OnActivityResult for every result. Each subscriber must
        /// filter by request code itself.
        /// </summary>
        public Action<int, Result, Intent> ActivityResult
        {
            get;
            private set;
        }

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            IsPerformBackgroundFetch = false;

            base.OnCreate(savedInstanceState);

            Instance = this;

            try
            {
                Microsoft.AppCenter.AppCenter.Start("<appcenter-app-secret>",
                       typeof(Microsoft.AppCenter.Crashes.Crashes));
            }
            catch(Exception ex)
            { 
            
            }

            // Essentials must be initialised here because OnRequestPermissionsResult forwards
            // results to it.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);

            // Forms is static per process, and the activity can be created again while the process
            // lives. The guard keeps Init from running twice.
            if (!Xamarin.Forms.Forms.IsInitialized)
                Xamarin.Forms.Forms.Init(this, savedInstanceState);

            Xamarin.FormsGoogleMaps.Init(this, savedInstanceState);

            new Xamarin.CommunityToolkit.Initializer.XCTInitCaller().CallInit();

            CustomRenderers.TintedImageRenderer.Init();

            // These registrations come before LoadApplication so that code in the App constructor
            // can already resolve them.
            Xamarin.Forms.DependencyService.Register<INetworkConfigurator, NetworkConfigurator>();

            // Kept in a field because OnRequestPermissionsResult hands every result to this same
            // instance.
            permissionsService = new Services.PermissionsService(this);
            Xamarin.Forms.DependencyService.RegisterSingleton<IPermissionsService>(permissionsService);
            Xamarin.Forms.DependencyService.RegisterSingleton<IStatusBarStyleManager>(new StatusBarStyleManager(this));
            Xamarin.Forms.DependencyService.RegisterSingleton<IKeyboardService>(new Services.KeyboardService(this));

            Xamarin.Forms.DependencyService.RegisterSingleton<IBluetoothLE>(CrossBluetoothLE.Current);

            LoadApplication(new App());


            // Each StartSync message starts TaskManagerService again. The activity is the
            // subscriber key for this subscription.
            Xamarin.Forms.MessagingCenter.Subscribe<StartSyncInBackgroundOnAppSleepMessage>(this, "StartSync", (_) =>
            {
                var intent = new Intent(this, typeof(Services.TaskManagerService));
                this.StartService(intent);
            });
      
            // The worker runs only when the battery is not low and an unmetered network, such as
            // Wi-Fi, is available.
            var constraints = new Constraints.Builder()
            .SetRequiresBatteryNotLow(true)
            .SetRequiredNetworkType(NetworkType.Unmetered)
            .Build();

            var workRequest = PeriodicWorkRequest.Builder.From<BackgroundWorker>(TimeSpan.FromHours(12))
                                              .SetConstraints(constraints)
                                              .Build();

            // The REPLACE value is found by matching its name among the policy values.
            // FirstOrDefault yields null if no name matches.
            var policy = ExistingPeriodicWorkPolicy.Values().Where(v => v.ToString().Equals("REPLACE")).FirstOrDefault();

            // The unique name "Sync" keeps one periodic job. Under REPLACE, each OnCreate cancels
            // the existing job and enqueues it again.
            WorkManager.GetInstance(Application.Context)
                       .EnqueueUniquePeriodicWork("Sync", policy, workRequest);

            Window.SetSoftInputMode(SoftInput.AdjustResize);

            Helpers.AndroidBug5497WorkaroundForXamarinAndroid.assistActivity(this);

            // This is to calculate keyboard height when present on screen
            var resources = this.Theme.ObtainStyledAttributes(new[] {
                              Android.Resource.Attribute.ActionBarSize});
            // Index 0 is the only attribute requested. The second 0 is the result when the theme
            // does not define it. Recycle returns the TypedArray afterwards.
            float actionBarSizePixels = resources.GetDimension(0, 0);
            resources.Recycle();
            // Converts pixels to density-independent units. For example, 168 px at a density of 3
            // gives 56.
            int actionBarSize = (int)(actionBarSizePixels / this.Resources.DisplayMetrics.Density);
            // Statusbar height
            int statusBarHeight = 0;
            // The platform dimension is looked up by name. An id of 0 means it was not found, and
            // statusBarHeight then stays 0.
            int resourceId = this.Resources.GetIdentifier("status_bar_height", "dimen", "android");
            if (resourceId > 0)
            {
                statusBarHeight = this.Resources.GetDimensionPixelSize(resourceId);
            }

            int usableViewHeight = this.Resources.DisplayMetrics.HeightPixels - statusBarHeight - actionBarSize;

            // A LaunchUri extra, when present and non-empty, is passed to the app only after all
            // setup above has finished.
            string url = Intent.GetStringExtra("LaunchUri");

            if (!string.IsNullOrEmpty(url))
            {
                await (Xamarin.Forms.Application.Current as App).HandleURL(new Uri(url));
            }
            
            
        }
        /// <summary>
        /// The same result goes to Essentials first, then to the base class, then to the
        /// permissions service.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            permissionsService.OnPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (this.ActivityResult != null)
                this.ActivityResult(requestCode, resultCode, data);
        }

        /// <summary>
        /// Starts an activity and completes with its result code. The handler ignores results with
        /// other request codes, so concurrent calls need distinct codes, such as
        /// REQUESTCODE_MEDIAPICKER for the media picker. If no result with this code ever arrives,
        /// the await does not finish.
        /// </summary>
        public async Task<Result> StartAsyncActivityAndWaitResult(Intent intent, int requestCode, Action<Intent> onResult = null)
        {
            var tcs = new TaskCompletionSource<Result>();

            Action<int, Result, Intent> handler = (callbackRequestCode, resultCode, data) =>
            {
                if (callbackRequestCode == requestCode)
                {
                    // onResult runs before the task completes, so the caller's data handling is
                    // done by the time the await returns.
                    onResult?.Invoke(data);
                    tcs.SetResult(resultCode);
                }
            };

            this.ActivityResult += handler;

            this.StartActivityForResult(intent, requestCode);

            var result = await tcs.Task;

            // Detaching the handler matters: a later result with the same code would otherwise
            // call SetResult on an already completed source, and that throws.
            this.ActivityResult -= handler;

            return result;
        }

        [Obsolete]
        public override void OnBackPressed()
        {
            // When App.DoBack is false, the home screen is brought forward instead. The app moves
            // to the background rather than finishing this activity.
            if (App.DoBack == true)
                base.OnBackPressed();
            else
            {
                Intent i = new Intent(Intent.ActionMain);
                i.AddCategory(Intent.CategoryHome);
                StartActivity(i);
            }
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Also cleared here because returning from the background calls OnStart without
            // OnCreate.
            IsPerformBackgroundFetch = false;
        }
    }

    /// <summary>
    /// Exposes the framework network callbacks as two settable delegates. Only OnAvailable and
    /// OnUnavailable are forwarded; the other overrides just call the base class.
    /// </summary>
    public class NetworkConfiguratorCallback : Android.Net.ConnectivityManager.NetworkCallback
    {
        public Action<Android.Net.Network> NetworkAvailable
        {
            get;
            set;
        }

        public Action NetworkUnavailable
        {
            get;
            set;
        }
        

        public override void OnAvailable(Android.Net.Network network)
        {
            base.OnAvailable(network);

            this.NetworkAvailable?.Invoke(network);
        }

        /// <summary>
        /// The system raises this when the requested network cannot be provided.
        /// </summary>
        public override void OnUnavailable()
        {
            base.OnUnavailable();
            this.NetworkUnavailable?.Invoke();
        }

        public override void OnLost(Android.Net.Network network)
        {
            base.OnLost(network);
        }

        public override void OnCapabilitiesChanged(Android.Net.Network network, Android.Net.NetworkCapabilities networkCapabilities)
        {
            base.OnCapabilitiesChanged(network, networkCapabilities);
        }

        public override void OnBlockedStatusChanged(Android.Net.Network network, bool blocked)
        {
            base.OnBlockedStatusChanged(network, blocked);
        }

        public override void OnLinkPropertiesChanged(Android.Net.Network network, Android.Net.LinkProperties linkProperties)
        {
            base.OnLinkPropertiesChanged(network, linkProperties);
        }
    }

    public class NetworkConfigurator : NetworkProcessBind, Interfaces.INetworkConfigurator
    {
        protected string LastForcedSSID;

        /// <summary>
        /// Captured once, when the type is initialised, from the application context rather than an
        /// activity.
        /// </summary>
        public static Android.Content.Context _context = global::Android.App.Application.Context;

        /// <summary>
        /// Shared by ConnectWifiNetwork and DisconnectWiFiNetwork; it holds the callback of the
        /// current network request.
        /// </summary>
        protected NetworkConfiguratorCallback callback;

        public async Task<bool> ConnectWifiNetwork(string ssid, string password)
        {
            Android.Net.Wifi.WifiManager wifiManager = (Android.Net.Wifi.WifiManager)_context.GetSystemService(Context.WifiService);

            // With Wi-Fi off, a dialog is shown on the current activity and no request is made.
            if (!wifiManager.IsWifiEnabled)
            {
                var alertDiag = new AlertDialog.Builder(Xamarin.Essentials.Platform.CurrentActivity).Create();
                alertDiag.SetTitle("Sorry");
                alertDiag.SetMessage("Please enable your WiFi settings");
                alertDiag.SetButton("OK", (c, ev) => {
                });
                alertDiag.Show();
                return false;
            }

            // Requests a specific WPA2 network by SSID. Removing the Internet capability lets a
            // local network without internet access match the request.
            var networkSpecifier = new Android.Net.Wifi.WifiNetworkSpecifier.Builder().SetSsid(ssid).SetWpa2Passphrase(password).Build();
            var networkRequest = new Android.Net.NetworkRequest.Builder().AddTransportType(Android.Net.TransportType.Wifi).RemoveCapability(Android.Net.NetCapability.Internet).SetNetworkSpecifier(networkSpecifier).Build();
            var connectivityManager = _context.GetSystemService(Context.ConnectivityService) as Android.Net.ConnectivityManager;

            // The count starts at 0, so WaitAsync blocks until one of the callbacks releases it.
            using (var semaphore = new SemaphoreSlim(initialCount: 0))
            {
                // Written by a callback and read after the await. Null afterwards means the
                // network was unavailable.
                Android.Net.Network availableNetwork = null;

                // A new attempt, such as a retry, first releases the request of the one before.
                if (this.callback != null)
                    connectivityManager.UnregisterNetworkCallback(this.callback);

                this.callback = new NetworkConfiguratorCallback()
                {
                    NetworkAvailable = (n) =>
                    {
                        try
                        {
                            availableNetwork = n;
                            semaphore.Release();
                        }
                        catch (Exception ex) { }
                    },

                    NetworkUnavailable = () =>
                    { 
                        try
                        {
                            availableNetwork = null;
                            semaphore.Release();
                        }
                        catch(Exception ex) { }
                    }
                };

                // The callback is kept in a field so DisconnectWiFiNetwork, or the next attempt,
                // can unregister it.
                connectivityManager.RequestNetwork(networkRequest , this.callback);
                
                await semaphore.WaitAsync();

                // Only the bind below depends on this check. The two handler replacements that
                // follow run in either case.
                if (availableNetwork != null)
                    connectivityManager.BindProcessToNetwork(availableNetwork);

                    // The callback stays registered and may fire again, but the semaphore is
                    // disposed when the using block ends. No-op handlers keep later calls away
                    // from it.
                    this.callback.NetworkAvailable = (n) =>
                    { 
                    
                    };

                    this.callback.NetworkUnavailable = () =>
                    { 
                    
                    };

                if (availableNetwork != null)
                    await BindProcessToWiFi(availableNetwork);
                
                // True only when the system delivered a network before the wait ended.
                return (availableNetwork != null);
            }
        }

        /// <summary>
        /// Unregistering the callback releases the network request. UnbindProcessFromWiFi runs even
        /// when no request was active.
        /// </summary>
        public void DisconnectWiFiNetwork(string ssid = null)
        {
            if (this.callback != null)
            {
                var connectivityManager = _context.GetSystemService(Context.ConnectivityService) as Android.Net.ConnectivityManager;
                connectivityManager.UnregisterNetworkCallback(this.callback);
                // Cleared so a second disconnect does not unregister it again.
                this.callback = null;
            }

            UnbindProcessFromWiFi();
        }

        public bool IsOnMeteredNetwork()
        {
            Android.Net.ConnectivityManager connectivityManager = (Android.Net.ConnectivityManager)_context.GetSystemService(Context.ConnectivityService);

            // Reports whether the current default network is metered, not the Wi-Fi network
            // requested above.
            return connectivityManager.IsActiveNetworkMetered;
        }
    }
}
