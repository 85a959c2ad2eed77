using System;
using Android.App;
using Android.App.Usage;
using Android.Content;
using Android.OS.Storage;
using TelroVel.Services.Storage;
using MainActivity = TelroVel.Droid.MainActivity;

[assembly: Xamarin.Forms.Dependency(typeof(TelroVel.Droid.Services.StorageInfoService))]
namespace TelroVel.Droid.Services
{
    /// <summary>
    /// Reports free space on the volume holding the app's private files folder.
    /// </summary>
    public class StorageInfoService : IStorageInfoService
    {
        public long GetAvailableSpace()
        {
            try
            {
                // FilesDir picks the volume, so the reported space is for the storage where the
                // app keeps its own files.
                var path = Application.Context.FilesDir; 

                var storageManager = (StorageManager)MainActivity.Instance.GetSystemService(Context.StorageService);
                var stats = (StorageStatsManager)MainActivity.Instance.GetSystemService("storagestats");
                
                var deviceUuid = storageManager.GetUuidForPath(path);
                
                // Query Bytes
                return stats.GetFreeBytes(deviceUuid);
            }
            catch (Exception e)
            {
                // On any failure the error is reported and 0 is returned, so callers see "no
                // space" instead of an exception.
                Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
            }
            
            // Fallback if something goes wrong
            return 0; 
        }

        public string GetVideoStorageFolder()
        {
            // On Android, we use the App's internal "Files" directory.
            // This is private to the app (not user accessible via file manager, unless rooted/debug)
            // but persists until app uninstall.
            return Application.Context.FilesDir.AbsolutePath;
        }
    }
}
