using System;
using System.Threading.Tasks;
using TelroVel.Interfaces;
using Xamarin.Forms;

namespace TelroVel.BackgroudProcess
{
    public static class CloudSyncManager
    {
        /// <summary>When the last sync ran; null if none has.</summary>
        public static DateTime? LastSync { get; private set; }

        public static Task Sync(bool isBackground)
        {
            // A background sync is not run while the app is in the foreground.
            if (isBackground && !DependencyService.Get<IDeviceService>().IsPerformBackgroundFetch())
                return Task.CompletedTask;

            LastSync = DateTime.Now;
            return Task.CompletedTask;
        }
    }
}
