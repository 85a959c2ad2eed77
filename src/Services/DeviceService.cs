/*
 * Gives shared code Android access to bundled drawables and assets, a device identifier, a
 * background-fetch flag, system settings screens, screen orientation and location status. Each
 * method works on its own through the application context or the current activity, and the class
 * keeps no state. The settings methods start an activity and return at once, without waiting for
 * the user.
 */
using System;
using System.IO;
using Android.Content;
using Android.Content.Res;
using Android.Net;
using Android.Telephony;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Locations;
using Android.Provider;
using TelroVel.Interfaces;
using SkiaSharp;
using SkiaSharp.Views.Android;
using Platform = Xamarin.Essentials.Platform;
using Uri = Android.Net.Uri;

[assembly: Xamarin.Forms.Dependency(typeof(TelroVel.Droid.Services.DeviceService))]
namespace TelroVel.Droid.Services
{
    public class DeviceService : IDeviceService
    {
	    /// <summary>
	    /// Finds the name by reflection among the generated drawable resource IDs, so it must match
	    /// a drawable file name. It returns null when the drawable is not a BitmapDrawable, such as
	    /// a vector or shape drawable.
	    /// </summary>
	    public SKBitmap GetBitmap(string path)
	    {
		    // Remove any file extension from the requested path
		    var filenameWithoutExtension = path.Substring(0, path.LastIndexOf("."));
		    
            // Retrieve the drawable resource ID by its name
		    var resourceId = (int)typeof(Resource.Drawable).GetField(filenameWithoutExtension)!.GetValue(null);
            
            // Get the drawable object from the application's resources
            var drawable = Android.App.Application.Context.Resources!.GetDrawable(resourceId);
            
            // Set the bounds of the drawable to define its intrinsic size
            drawable.SetBounds(0, 0, 200, 200);

            // Cast the drawable to BitmapDrawable to access its underlying Bitmap
            if (drawable is BitmapDrawable bitmapDrawable)
            {
                // Convert the Android Bitmap to a SkiaSharp SKBitmap and return it
                return bitmapDrawable.Bitmap.ToSKBitmap();
            }

            return null;
	    }

	    public string GetIdentifier()
	    {
		    try
		    {
			    var telephonyManager = (TelephonyManager)Android.App.Application.Context.GetSystemService(Context.TelephonyService);
			    // On failure, for example when an ordinary app may not read it, there is no
			    // identifier: null, not the error text.
			    return telephonyManager.Imei;
		    }
		    catch (Exception)
		    {
			    return null;
		    }
	    }

	    public Stream GetResourceFileStream(string name)
	    {
		    // Reads from the APK's assets folder, not from the drawable resources that GetBitmap
		    // uses, so name is a path relative to assets.
		    return Android.App.Application.Context.Assets.Open(name);
	    }

	    public bool IsPerformBackgroundFetch()
        {
	        // Passes on a static flag held by MainActivity, which this class never sets.
	        return MainActivity.IsPerformBackgroundFetch;
        }

	    public void OpenAppWiFiSettings()
	    {
		    var intent = new Intent(Android.Provider.Settings.ActionWifiSettings);
		    // NewTask is required because the activity is started from the application context,
		    // which has no task of its own, and Android throws without it. The same holds in the
		    // other settings methods.
		    intent.AddFlags(ActivityFlags.NewTask);
		    Android.App.Application.Context.StartActivity(intent);
	    }

	    public void OpenLocationSettings()
	    {
		    var intent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
		    intent.AddFlags(ActivityFlags.NewTask);
		    Android.App.Application.Context.StartActivity(intent);
	    }

	    public void OpenBluetoothSettings()
	    {
		    var intent = new Intent(Android.Provider.Settings.ActionBluetoothSettings);
		    intent.AddFlags(ActivityFlags.NewTask);
		    Android.App.Application.Context.StartActivity(intent);
	    }

		public void OpenAppSettings()
		{
			var intent = new Intent(Android.Provider.Settings.ActionApplicationDetailsSettings);
			intent.AddFlags(ActivityFlags.NewTask);
			var pkg = Android.App.Application.Context.PackageName;
			// The package: URI, for example package: followed by this app's package name, picks
			// this app's own details page.
			intent.SetData(Uri.FromParts("package", pkg, null));
			Android.App.Application.Context.StartActivity(intent);
		}

		public void SetPortraitOrientationLock(bool locked)
		{
#pragma warning disable CS0618 // Type or member is obsolete
			// Unspecified hands the choice back to the system, so passing false undoes an earlier
			// lock.
			Platform.CurrentActivity.RequestedOrientation = locked ? Android.Content.PM.ScreenOrientation.Portrait : Android.Content.PM.ScreenOrientation.Unspecified;
#pragma warning restore CS0618 // Type or member is obsolete
		}

	    public bool LocationServicesEnabled()
	    {
		    try
		    {
			    // From Android 9, LocationManager reports the switch directly. Older versions fall
			    // back to the secure LocationMode setting, where 0 means off.
			    if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
			    {
				    var locationManager = (LocationManager)Android.App.Application.Context.GetSystemService(
					    Context.LocationService);
				    return locationManager != null && locationManager.IsLocationEnabled;
			    }
			    else
			    {
				    var locationMode = Settings.Secure.GetInt(
					    Android.App.Application.Context.ContentResolver,
					    Settings.Secure.LocationMode, 0);
				    return locationMode != 0;
			    }
		    }
		    catch
		    {
			    // Any error in the check reports location as enabled rather than disabled.
			    return true;
		    }
	    }
    }
}
