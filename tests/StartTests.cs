/*
 * Checks what launching MainActivity sets up and how the activity reacts to being stopped and to
 * the back button, reading the effects from Host, WorkManager and the app's static state.
 */
using System;
using System.Linq;
using Android.Content;
using AndroidX.Work;
using Stubs;
using TelroVel.BackgroudProcess;
using TelroVel.Droid;
using TelroVel.Interfaces;
using Xamarin.Forms;
using Xunit;

namespace TelroVel.Tests
{
    public class StartTests
    {
        [Fact]
        public void LaunchInitialisesTheAppAndHandsItTheLink()
        {
            // A single launch must initialise Essentials, Forms, Google Maps, App Center Crashes
            // and the Community Toolkit (exactly once), register the platform services, hand the
            // launch URI to App and schedule the periodic sync.
            var activity = AppHost.Start();

            Assert.Same(activity, Xamarin.Essentials.Platform.CurrentActivity);
            Assert.NotNull(Xamarin.Essentials.Platform.AppContext);
            Assert.True(Forms.IsInitialized);
            Assert.Same(activity, Xamarin.FormsGoogleMaps.Activity);
            Assert.Contains(typeof(Microsoft.AppCenter.Crashes.Crashes), Microsoft.AppCenter.AppCenter.Services);
            Assert.Equal(1, Xamarin.CommunityToolkit.Helpers.XCT.InitCalls);

            Assert.IsType<NetworkConfigurator>(DependencyService.Get<INetworkConfigurator>());
            Assert.IsType<TelroVel.Droid.Services.PermissionsService>(DependencyService.Get<IPermissionsService>());
            Assert.IsType<StatusBarStyleManager>(DependencyService.Get<IStatusBarStyleManager>());
            Assert.IsType<TelroVel.Droid.Services.KeyboardService>(DependencyService.Get<IKeyboardService>());
            Assert.Same(Plugin.BLE.CrossBluetoothLE.Current, DependencyService.Get<Plugin.BLE.Abstractions.Contracts.IBluetoothLE>());

            var app = Assert.IsType<App>(Xamarin.Forms.Application.Current);
            Assert.Equal(new Uri(AppHost.LaunchUri), app.LaunchUri);

            // The periodic job is named Sync and replaces any earlier schedule; it runs
            // BackgroundWorker every 12 hours, only on an unmetered network and when the battery
            // is not low.
            var (policy, request) = WorkManager.GetInstance(Android.App.Application.Context).PeriodicWork["Sync"];
            Assert.Equal("REPLACE", policy.ToString());
            Assert.Equal(typeof(BackgroundWorker), request.WorkerType);
            Assert.Equal(TimeSpan.FromHours(12), request.RepeatInterval);
            Assert.True(request.Constraints.RequiresBatteryNotLow());
            Assert.Same(NetworkType.Unmetered, request.Constraints.RequiredNetworkType);

            // AdjustResize lets the window shrink for the soft keyboard, and the background-fetch
            // flag starts out false.
            Assert.Equal(Android.Views.SoftInput.AdjustResize, activity.Window.SoftInputMode);
            Assert.False(MainActivity.IsPerformBackgroundFetch);
        }

        [Fact]
        public void StoppingTheActivitySyncsInTheBackgroundAndSoDoesThePeriodicWork()
        {
            var activity = AppHost.Start();
            // Taken before stopping so Skip finds only what the stop started and a change in
            // LastSync shows a new sync.
            var services = Host.StartedServices.Count;
            var before = CloudSyncManager.LastSync;

            Host.Stop(activity);
            // An empty main-thread call waits for work queued by the stop to run before the
            // started services are read.
            AppHost.OnMain(() => { });

            var started = Host.StartedServices.Skip(services).Single();
            Assert.Equal(typeof(TelroVel.Droid.Services.TaskManagerService).FullName, started.Component.ClassName);
            // The sync runs asynchronously, so the test polls for up to 5000 ms for LastSync to
            // change.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => CloudSyncManager.LastSync != before, 5000));
            var slept = CloudSyncManager.LastSync;

            // Running the scheduled Sync work by hand must succeed and sync again, moving LastSync
            // past the value left by the stop.
            var result = WorkManager.GetInstance(Android.App.Application.Context).Run("Sync");
            Assert.Equal("Success", result.ToString());
            Assert.NotEqual(slept, CloudSyncManager.LastSync);
        }

        [Fact]
        public void BackButtonGoesHomeUnlessTheAppAllowsBack()
        {
            var activity = AppHost.Start();
            var before = Host.StartedActivities.Count;
            try
            {
                // With DoBack false, back starts the home screen and keeps the activity alive;
                // with it true, back finishes the activity without starting anything else.
                App.DoBack = false;
                AppHost.OnMain(activity.OnBackPressed);

                var home = Host.StartedActivities.Skip(before).Single();
                Assert.Equal(Intent.ActionMain, home.Action);
                Assert.Contains(Intent.CategoryHome, home.Categories);
                Assert.False(activity.IsFinishing);

                App.DoBack = true;
                AppHost.OnMain(activity.OnBackPressed);

                Assert.True(activity.IsFinishing);
                Assert.Equal(before + 1, Host.StartedActivities.Count);
            }
            finally
            {
                // Resets the static flag so other tests see the default.
                App.DoBack = false;
            }
        }
    }
}
