// Stand-in for Mono.Android's system managers the app asks for (storage, settings, telephony, location, build info, assets, dialogs) and Java.Util.UUID.
using System;
using System.IO;
using System.Linq;

namespace Android.OS
{
    public enum BuildVersionCodes { P = 28 }

    public partial class Build : Java.Lang.Object
    {
        public partial class VERSION : Java.Lang.Object
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)Stubs.Host.SdkInt;
        }
    }
}

namespace Java.Util
{
    public sealed partial class UUID : Java.Lang.Object
    {
        // The mount point of the volume this id names.
        internal readonly string Volume;
        internal UUID(string volume) { Volume = volume; }
    }
}

namespace Android.OS.Storage
{
    public partial class StorageManager : Java.Lang.Object
    {
        public virtual Java.Util.UUID GetUuidForPath(Java.IO.File path)
        {
            if (!Stubs.Host.StorageVolumePresent)
                throw new Java.IO.IOException("Failed to find a storage device for " + path);
            var full = Path.GetFullPath(path.AbsolutePath);
            // A path under no drive makes First throw InvalidOperationException, not the
            // IOException that Android gives for a path on no storage device.
            var volume = DriveInfo.GetDrives().Select(d => d.RootDirectory.FullName)
                .Where(root => (full + "/").StartsWith(root.TrimEnd('/') + "/", StringComparison.Ordinal)).OrderByDescending(root => root.Length).First();
            return new Java.Util.UUID(volume);
        }
    }
}

namespace Android.App.Usage
{
    public partial class StorageStatsManager : Java.Lang.Object
    {
        public virtual long GetFreeBytes(Java.Util.UUID storageUuid) => new DriveInfo(storageUuid.Volume).AvailableFreeSpace;
    }
}

namespace Android.Provider
{
    public sealed partial class Settings : Java.Lang.Object
    {
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
        public const string ActionBluetoothSettings = "android.settings.BLUETOOTH_SETTINGS";
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
        public const string ActionWifiSettings = "android.settings.WIFI_SETTINGS";

        public partial class NameValueTable : Java.Lang.Object { }

        public sealed partial class Secure : NameValueTable
        {
            public const string LocationMode = "location_mode";

            public static int GetInt(Android.Content.ContentResolver cr, string name, int def) =>
                Stubs.Host.SecureSettings.TryGetValue(name, out var value) ? value : def;
        }
    }
}

namespace Android.Telephony
{
    public partial class TelephonyManager : Java.Lang.Object
    {
        public virtual string Imei => Stubs.Host.Imei ?? throw new Java.Lang.SecurityException("getImei: The user does not meet the requirements to access device identifiers.");
    }
}

namespace Android.Locations
{
    public partial class LocationManager : Java.Lang.Object
    {
        public virtual bool IsLocationEnabled => Stubs.Host.LocationEnabled;
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000 }

    public partial class DialogClickEventArgs : EventArgs { }
}

namespace Android.Content.Res
{
    public sealed partial class AssetManager : Java.Lang.Object
    {
        // The app's src/Assets folder, copied beside the program.
        public Stream Open(string fileName) => File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
    }
}

namespace Android.App
{
    public partial class Dialog : Java.Lang.Object
    {
        public Dialog(Android.Content.Context context) { Context = context; }
        public Android.Content.Context Context { get; }
        public string Title { get; private set; }
        public bool IsShowing { get; private set; }
        public void SetTitle(string title) { Title = title; }
        public virtual void Show()
        {
            IsShowing = true;
            lock (Stubs.Host.ShownDialogs) Stubs.Host.ShownDialogs.Add(this);
        }
    }

    public partial class AlertDialog : Dialog
    {
        protected AlertDialog(Android.Content.Context context) : base(context) { }
        public string Message { get; private set; }
        public void SetMessage(string message) { Message = message; }
        /// <summary>
        /// This is an empty body, so the text and handler are dropped and no button exists. On
        /// Android the handler runs when that button is clicked.
        /// </summary>
        public void SetButton(string text, EventHandler<Android.Content.DialogClickEventArgs> handler) { }

        public partial class Builder : Java.Lang.Object
        {
            readonly Android.Content.Context context;
            public Builder(Android.Content.Context context) { this.context = context; }
            public virtual AlertDialog Create() => new AlertDialog(context);
        }
    }
}
