// Stand-in for Mono.Android's Android.Content (Context, Intent, ContentResolver), Android.Content.Res, Android.Net.Uri and Android.Database.
using System;
using System.Collections.Generic;
using Android.Content.Res;

namespace Android.Content
{
    public abstract partial class Context
    {
        public const string CameraService = "camera";
        public const string ConnectivityService = "connectivity";
        public const string LocationService = "location";
        public const string StorageService = "storage";
        public const string TelephonyService = "phone";
        public const string WifiService = "wifi";

        public abstract ContentResolver ContentResolver { get; }
        public abstract AssetManager Assets { get; }
        public abstract Resources Resources { get; }
        public abstract Resources.Theme Theme { get; }
        public abstract Java.IO.File FilesDir { get; }
        public abstract string PackageName { get; }
        public abstract Java.Lang.Object GetSystemService(string name);
        public Java.Lang.Object GetSystemService(Java.Lang.Class serviceClass) => Stubs.Host.SystemService(serviceClass.Type);
        public abstract void StartActivity(Intent intent);
        public abstract ComponentName StartService(Intent service);
    }

    public partial class ContextWrapper
    {
        Resources.Theme theme;
        public override ContentResolver ContentResolver => Stubs.Host.ContentResolver;
        public override AssetManager Assets => Stubs.Host.Assets;
        public override Resources Resources => Stubs.Host.Resources;
        public override Resources.Theme Theme => theme ??= new Resources.Theme();
        public override Java.IO.File FilesDir => new Java.IO.File(System.IO.Directory.CreateDirectory(Stubs.Host.FilesDirectory).FullName);
        public override string PackageName => Stubs.Host.PackageName;
        public override Java.Lang.Object GetSystemService(string name) => Stubs.Host.SystemService(name);
        public override void StartActivity(Intent intent) => Stubs.Host.StartActivity(this, intent);
        public override ComponentName StartService(Intent service) => Stubs.Host.StartService(this, service);
    }

    public sealed partial class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context pkg, Type cls) { PackageName = pkg?.PackageName; Class = cls; }
        public string PackageName { get; }
        public string ClassName => Class.FullName;
        internal Type Class { get; }
    }

    public partial class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string CategoryHome = "android.intent.category.HOME";
        const string ActionChooser = "android.intent.action.CHOOSER", ExtraIntent = "android.intent.extra.INTENT", ExtraTitle = "android.intent.extra.TITLE";
        readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        readonly List<string> categories = new List<string>();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(Context packageContext, Type type) { Component = new ComponentName(packageContext, type); }

        public virtual string Action { get; private set; }
        public virtual string Type { get; private set; }
        public virtual Android.Net.Uri Data { get; private set; }
        public virtual ActivityFlags Flags { get; private set; }
        public virtual ICollection<string> Categories => categories;
        public virtual ComponentName Component { get; }

        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser);
            chooser.extras[ExtraIntent] = target;
            chooser.extras[ExtraTitle] = title;
            return chooser;
        }

        /// <summary>
        /// This list keeps duplicates, whereas Android stores categories as a set and adds each one
        /// only once.
        /// </summary>
        public virtual Intent AddCategory(string category) { categories.Add(category); return this; }
        public virtual Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public virtual Intent SetAction(string action) { Action = action; return this; }
        public virtual Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public virtual Intent SetType(string type) { Type = type; return this; }
        public virtual Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public virtual string GetStringExtra(string name) => extras.TryGetValue(name, out var v) ? v as string : null;
        public virtual Java.Lang.Object GetParcelableExtra(string name) => extras.TryGetValue(name, out var v) ? v as Java.Lang.Object : null;
    }

    public abstract partial class ContentResolver : Java.Lang.Object
    {
        internal ContentResolver() { }

        public AssetFileDescriptor OpenAssetFileDescriptor(Android.Net.Uri uri, string mode)
        {
            if (!Stubs.Host.Content.TryGetValue(uri.ToString(), out var item)) throw new System.IO.FileNotFoundException("No content provider: " + uri);
            return new AssetFileDescriptor(item.Path);
        }

        /// <summary>
        /// Projection, selection and sort order are ignored. A registered uri always answers one
        /// row holding only _display_name, and any other uri gives null. Android returns the
        /// columns that were requested.
        /// </summary>
        public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) =>
            Stubs.Host.Content.TryGetValue(uri.ToString(), out var item) ? new Android.Database.RowCursor(new[] { "_display_name" }, new[] { item.DisplayName }) : null;

        internal sealed class Default : ContentResolver { }
    }
}

namespace Android.Content.Res
{
    public partial class Resources : Java.Lang.Object
    {
        // android.R.dimen.status_bar_height and its size in dp, as a phone reports them.
        const int StatusBarHeight = 17105009;
        internal Resources() { }

        public virtual Android.Util.DisplayMetrics DisplayMetrics => new Android.Util.DisplayMetrics { Density = Stubs.Host.Density, HeightPixels = Stubs.Host.HeightPixels };

        /// <summary>
        /// Only the status bar height resolves in this stub; Android returns identifiers for every
        /// defined resource and gives 0 only when the name is not found.
        /// </summary>
        public virtual int GetIdentifier(string name, string defType, string defPackage) =>
            defPackage == "android" && defType == "dimen" && name == "status_bar_height" ? StatusBarHeight : 0;

        /// <summary>
        /// Any other id throws Java.Lang.RuntimeException in this stub; Android resolves every
        /// defined dimension and throws Resources.NotFoundException only for ids that do not exist.
        /// </summary>
        public virtual int GetDimensionPixelSize(int id) =>
            id == StatusBarHeight ? Stubs.Host.StatusBarPixels : throw new Java.Lang.RuntimeException("Resource ID #0x" + id.ToString("x"));

        public sealed partial class Theme : Java.Lang.Object
        {
            internal Theme() { }
            public TypedArray ObtainStyledAttributes(int[] attrs) => new TypedArray(attrs);
        }
    }

    public partial class TypedArray : Java.Lang.Object
    {
        readonly int[] attrs;
        internal TypedArray(int[] attrs) { this.attrs = attrs; }

        // The theme's action bar height: 56dp.
        public virtual float GetDimension(int index, float defValue) =>
            index < attrs.Length && attrs[index] == Android.Resource.Attribute.ActionBarSize ? 56 * Stubs.Host.Density : defValue;

        public virtual void Recycle() { }
    }

    public partial class AssetFileDescriptor : Java.Lang.Object
    {
        readonly string path;
        internal AssetFileDescriptor(string path) { this.path = path; }
        public virtual long Length => new System.IO.FileInfo(path).Length;
        public virtual System.IO.Stream CreateInputStream() => System.IO.File.OpenRead(path);
    }
}

namespace Android.Net
{
    public abstract partial class Uri : Java.Lang.Object
    {
        Uri(string value) : base(value) { }
        public static Uri Parse(string uriString) => new StringUri(uriString);
        /// <summary>
        /// Parts are joined as given, whereas Android's FromParts encodes the scheme-specific part
        /// and fragment, so characters such as spaces or '#' come out differently.
        /// </summary>
        public static Uri FromParts(string scheme, string ssp, string fragment) => new StringUri(scheme + ":" + ssp + (fragment == null ? "" : "#" + fragment));
        sealed class StringUri : Uri { public StringUri(string value) : base(value) { } }
    }
}

namespace Android.Database
{
    public interface ICursor : Java.Interop.IJavaPeerable
    {
        bool MoveToFirst();
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
        void Close();
    }

    /// <summary>A cursor over one row, what a content provider answers for one document.</summary>
    internal sealed class RowCursor : Java.Lang.Object, ICursor
    {
        readonly string[] columns, values;
        int position = -1;
        public RowCursor(string[] columns, string[] values) { this.columns = columns; this.values = values; }
        public bool MoveToFirst() { position = 0; return true; }
        public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);
        /// <summary>
        /// Before MoveToFirst this throws IndexOutOfRangeException, whereas Android throws
        /// CursorIndexOutOfBoundsException.
        /// </summary>
        public string GetString(int columnIndex) => position == 0 ? values[columnIndex] : throw new IndexOutOfRangeException("Index -1 requested");
        public void Close() { }
    }
}
