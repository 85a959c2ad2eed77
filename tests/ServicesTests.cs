/*
 * Exercises the Android platform services that the app resolves through Xamarin.Forms
 * DependencyService: device facts and bitmaps, settings screens, orientation, location state,
 * storage space, Wi-Fi connection, metered-network checks, permission requests and keyboard
 * resizing. Each test fetches a service with Get, calls it directly or on the main thread through
 * AppHost.OnMain, and checks the effect recorded on the static Host state. Host is shared static
 * state, so tests that change a Host setting put it back in a finally block and later tests see
 * the defaults again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.Net.Wifi;
using Microsoft.AppCenter.Crashes;
using SkiaSharp;
using Stubs;
using TelroVel.Droid;
using TelroVel.Interfaces;
using TelroVel.Services.Storage;
using Xunit;
using DependencyService = Xamarin.Forms.DependencyService;

namespace TelroVel.Tests
{
    public class ServicesTests
    {
        /// <summary>
        /// Upper bound for each awaited service task; WaitAsync throws a TimeoutException rather
        /// than hanging when a completion never arrives.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
        /// <summary>
        /// xUnit builds a new ServicesTests instance for each test, so AppHost.Start runs before
        /// every test and each test gets its own started activity.
        /// </summary>
        readonly MainActivity activity = AppHost.Start();

        /// <summary>
        /// Throws with the interface name rather than returning null, so an unregistered service
        /// fails at the lookup instead of as a NullReferenceException later in the test.
        /// </summary>
        static T Get<T>() where T : class => DependencyService.Get<T>() ?? throw new InvalidOperationException(typeof(T).Name + " not registered");

        [Fact]
        public void GetBitmapGivesTheBitmapDrawablesPixelsAndNullForAShape()
        {
            var device = Get<IDeviceService>();
            // logo.png must decode to a 4x4 image whose first pixels are red, green and blue and
            // whose (3,0) pixel is white; the using disposes the SKBitmap.
            using var bitmap = device.GetBitmap("logo.png");
            Assert.Equal((4, 4), (bitmap.Width, bitmap.Height));
            Assert.Equal(new SKColor(255, 0, 0), bitmap.GetPixel(0, 0));
            Assert.Equal(new SKColor(0, 255, 0), bitmap.GetPixel(1, 0));
            Assert.Equal(new SKColor(0, 0, 255), bitmap.GetPixel(1, 1));
            Assert.Equal(new SKColor(255, 255, 255), bitmap.GetPixel(3, 0));
            // An XML shape drawable has no pixel data, so GetBitmap gives null for it rather than
            // throwing.
            Assert.Null(device.GetBitmap("rounded_frame_dummy.xml"));
        }

        [Fact]
        public void DeviceFactsComeFromTheDeviceAndTheActivity()
        {
            var device = Get<IDeviceService>();
            using (var reader = new StreamReader(device.GetResourceFileStream("readme.txt")))
                Assert.Equal("TelroVel asset\n", reader.ReadToEnd());
            // The identifier is the IMEI held by Host, and a null IMEI comes through as a null
            // identifier; the finally restores the original value for other tests.
            Assert.Equal(Host.Imei, device.GetIdentifier());
            var imei = Host.Imei;
            Host.Imei = null;
            try { Assert.Null(device.GetIdentifier()); }
            finally { Host.Imei = imei; }

            // The static MainActivity flag is set to true and the activity is started again, yet
            // the device still reports false, so starting the activity is expected to clear the
            // flag.
            Assert.False(device.IsPerformBackgroundFetch());
            MainActivity.IsPerformBackgroundFetch = true;
            Host.Start(activity);
            Assert.False(device.IsPerformBackgroundFetch());
        }

        [Fact]
        public void EachSettingsScreenIsStartedAsANewTask()
        {
            var device = Get<IDeviceService>();
            // Pairs each opener with the intent action it must start.
            var screens = new (Action Open, string Action)[]
            {
                (device.OpenAppWiFiSettings, "android.settings.WIFI_SETTINGS"),
                (device.OpenLocationSettings, "android.settings.LOCATION_SOURCE_SETTINGS"),
                (device.OpenBluetoothSettings, "android.settings.BLUETOOTH_SETTINGS"),
                (device.OpenAppSettings, "android.settings.APPLICATION_DETAILS_SETTINGS"),
            };
            foreach (var (open, action) in screens)
            {
                // Cleared for each screen so Assert.Single sees only the intent from this one
                // call.
                Host.StartedActivities.Clear();
                open();
                var intent = Assert.Single(Host.StartedActivities);
                Assert.Equal(action, intent.Action);
                // Checked with HasFlag rather than equality, so other flags may be set alongside
                // NewTask.
                Assert.True(intent.Flags.HasFlag(ActivityFlags.NewTask));
            }
            // After the loop only the last intent, the app details screen, is left, and its data
            // must be package: followed by this app's package name.
            Assert.Equal("package:" + activity.PackageName, Host.StartedActivities.Single().Data.ToString());
        }

        [Fact]
        public void PortraitLockSetsAndClearsTheActivitysOrientation()
        {
            var device = Get<IDeviceService>();
            // Orientation is changed on the main thread; true requests Portrait and false returns
            // to Unspecified so the system chooses again.
            AppHost.OnMain(() => device.SetPortraitOrientationLock(true));
            Assert.Equal(ScreenOrientation.Portrait, activity.RequestedOrientation);
            AppHost.OnMain(() => device.SetPortraitOrientationLock(false));
            Assert.Equal(ScreenOrientation.Unspecified, activity.RequestedOrientation);
        }

        [Fact]
        public void LocationStateFollowsTheLocationManagerAndBefore28TheSecureSetting()
        {
            var device = Get<IDeviceService>();
            try
            {
                // At the default SDK level the answer comes from the location manager's enabled
                // state alone.
                Host.LocationEnabled = false;
                Assert.False(device.LocationServicesEnabled());
                Host.LocationEnabled = true;
                Assert.True(device.LocationServicesEnabled());

                // With SDK 27, below the 28 in the test name, the secure location_mode setting
                // decides instead: 0 reads as off even with the manager enabled, and 3 reads as on
                // even with the manager disabled.
                Host.SdkInt = 27;
                Host.SecureSettings["location_mode"] = 0;
                Assert.False(device.LocationServicesEnabled());
                Host.LocationEnabled = false;
                Host.SecureSettings["location_mode"] = 3;
                Assert.True(device.LocationServicesEnabled());
            }
            finally
            {
                // Restores SDK 34, the enabled manager and empty secure settings that other tests
                // assume.
                Host.SdkInt = 34;
                Host.LocationEnabled = true;
                Host.SecureSettings.Clear();
            }
        }

        [Fact]
        public void AvailableSpaceIsTheFilesFoldersVolumeFreeSpaceAndZeroWhenTheQueryFails()
        {
            var storage = Get<IStorageInfoService>();
            // The video folder is the activity's internal files directory.
            var folder = storage.GetVideoStorageFolder();
            Assert.Equal(activity.FilesDir.AbsolutePath, folder);
            long expected = new DriveInfo(folder).AvailableFreeSpace, space = storage.GetAvailableSpace();
            // Free space can change between the two reads, so a margin of 512L << 20 bytes
            // (536,870,912, i.e. 512 MiB) is allowed on either side, with a floor of 1 so a zero
            // result never passes.
            Assert.InRange(space, Math.Max(1, expected - (512L << 20)), expected + (512L << 20));

            // Clearing tracked errors first lets Assert.Single below see only the error from the
            // failed query.
            Crashes.TrackedErrors.Clear();
            Host.StorageVolumePresent = false;
            // Without a storage volume the query fails; the service returns 0 and reports the Java
            // IOException to App Center Crashes instead of throwing.
            try { Assert.Equal(0, storage.GetAvailableSpace()); }
            finally { Host.StorageVolumePresent = true; }
            Assert.IsType<Java.IO.IOException>(Assert.Single(Crashes.TrackedErrors));
        }

        /// <summary>
        /// Runs the connection call on the main thread and returns its pending Task&lt;bool&gt;,
        /// which completes only when the network request is answered.
        /// </summary>
        static Task<bool> Connect(string ssid, string password) =>
            AppHost.OnMain(() => Get<INetworkConfigurator>().ConnectWifiNetwork(ssid, password));

        /// <summary>
        /// Releases any outstanding network request and unbinds the process; tests call it first so
        /// Host.NetworkRequests starts empty.
        /// </summary>
        static void Disconnect() => AppHost.OnMain(() => Get<INetworkConfigurator>().DisconnectWiFiNetwork());

        [Fact]
        public async Task ConnectWifiNetworkAsksForThatWifiAndBindsTheProcessOnceAvailable()
        {
            Disconnect();
            var connected = Connect("Camera-AP", "secret123");
            // The request names the SSID and WPA2 passphrase in a Wi-Fi specifier, asks only for
            // the Wi-Fi transport and leaves out the internet capability, so a network without
            // internet access is not excluded.
            var request = Assert.Single(Host.NetworkRequests).Request;
            var wifi = Assert.IsType<WifiNetworkSpecifier>(request.NetworkSpecifier);
            Assert.Equal(("Camera-AP", "secret123"), (wifi.Ssid, wifi.Wpa2Passphrase));
            Assert.Equal(new[] { TransportType.Wifi }, request.Transports);
            Assert.DoesNotContain(NetCapability.Internet, request.Capabilities);
            // The task stays pending until Host answers the request.
            Assert.False(connected.IsCompleted);

            // Answering with an available network completes the task with true and binds the
            // process to that exact network.
            var network = Host.AnswerNetworkRequest(true);
            Assert.True(await connected.WaitAsync(Wait));
            Assert.Same(network, Host.BoundNetwork);

            // Leaving releases the request and routes the process back to the default network; leaving again is harmless.
            Disconnect();
            Assert.Empty(Host.NetworkRequests);
            Assert.Null(Host.BoundNetwork);
            Disconnect();
        }

        [Fact]
        public async Task ConnectWifiNetworkFailsWhenTheNetworkIsUnavailableOrWifiIsOff()
        {
            Disconnect();
            // An unavailable answer completes the task with false and leaves the process unbound.
            var connected = Connect("Camera-AP", "wrong");
            Host.AnswerNetworkRequest(false);
            Assert.False(await connected.WaitAsync(Wait));
            Assert.Null(Host.BoundNetwork);

            // A retry releases the failed attempt's request.
            connected = Connect("Camera-AP", "secret123");
            var retry = Assert.Single(Host.NetworkRequests).Request.NetworkSpecifier;
            // The single remaining request carries the new passphrase.
            Assert.Equal("secret123", Assert.IsType<WifiNetworkSpecifier>(retry).Wpa2Passphrase);
            Host.AnswerNetworkRequest(false);
            Assert.False(await connected.WaitAsync(Wait));

            Disconnect();
            // With Wi-Fi off no request is made; the call completes with false and the last dialog
            // shown is an alert, still on screen, asking the user to enable Wi-Fi.
            Host.WifiEnabled = false;
            try { Assert.False(await Connect("Camera-AP", "secret123").WaitAsync(Wait)); }
            finally { Host.WifiEnabled = true; }
            Assert.Empty(Host.NetworkRequests);
            var dialog = Assert.IsAssignableFrom<AlertDialog>(Host.ShownDialogs.Last());
            Assert.True(dialog.IsShowing);
            Assert.Equal(("Sorry", "Please enable your WiFi settings"), (dialog.Title, dialog.Message));
        }

        [Fact]
        public void IsOnMeteredNetworkFollowsTheConnectivityManager()
        {
            var configurator = Get<INetworkConfigurator>();
            try
            {
                // The result mirrors the active network's metered state; the finally sets it back
                // to unmetered.
                Host.ActiveNetworkMetered = true;
                Assert.True(configurator.IsOnMeteredNetwork());
                Host.ActiveNetworkMetered = false;
                Assert.False(configurator.IsOnMeteredNetwork());
            }
            finally { Host.ActiveNetworkMetered = false; }
        }

        [Fact]
        public async Task PermissionRequestsCompleteWhenTheActivityGetsTheResult()
        {
            var permissions = Get<IPermissionsService>();
            // Cleared first so index 0 below is this test's camera request.
            lock (Host.PermissionRequests) Host.PermissionRequests.Clear();
            var camera = permissions.RequestPermissionsAsync("android.permission.CAMERA");
            var location = permissions.RequestPermissionsAsync("android.permission.ACCESS_FINE_LOCATION", "android.permission.ACCESS_COARSE_LOCATION");
            // Each call gets its own request code, so the two pending requests can be completed
            // independently.
            Assert.Equal(2, Host.PermissionRequests.Select(r => r.RequestCode).Distinct().Count());
            var code = Host.PermissionRequests[0].RequestCode;

            // Host answers the oldest request first: Granted completes the camera task with true,
            // the location task stays pending, and the result is also passed to Xamarin.Essentials
            // under the same request code.
            Host.AnswerPermissionRequest(Permission.Granted);
            Assert.True(await camera.WaitAsync(Wait));
            Assert.False(location.IsCompleted);
            Assert.Contains(Xamarin.Essentials.Platform.PermissionsResults, r => r.RequestCode == code);

            // Denied completes the remaining location request with false.
            Host.AnswerPermissionRequest(Permission.Denied);
            Assert.False(await location.WaitAsync(Wait));
        }

        [Fact]
        public void ContentIsResizedToTheVisibleFrameWhenTheKeyboardShows()
        {
            // Finds the platform content frame on the main thread; its first child is the view
            // whose layout height the keyboard handling adjusts.
            var content = (Android.Views.ViewGroup)AppHost.OnMain(() => activity.FindViewById(Android.Resource.Id.Content));
            var child = content.GetChildAt(0);
            // The status bar is taken as 24 dp converted to pixels and rounded; at density 2.0
            // that is (int)(48 + 0.5) = 48.
            int statusBar = (int)(24 * Host.Density + 0.5f);
            try
            {
                Host.ShowKeyboard(activity, 900);
                // With a 900 pixel keyboard the child fits the visible frame; a 1920 pixel screen
                // at density 2.0 gives 1920 - 48 - 900 = 972.
                Assert.Equal(Host.HeightPixels - statusBar - 900, child.LayoutParameters.Height);
            }
            finally { Host.ShowKeyboard(activity, 0); }
            // Hiding the keyboard (height 0) gives the child back the full height below the status
            // bar.
            Assert.Equal(Host.HeightPixels - statusBar, child.LayoutParameters.Height);
        }
    }
}
