// Stand-in for Xamarin.Essentials' Android Platform: keeps the activity and context it was given and the permission results handed to it.
using System.Collections.Concurrent;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Activity CurrentActivity { get; private set; }
        public static Context AppContext { get; private set; }
        public static readonly ConcurrentQueue<(int RequestCode, string[] Permissions, Permission[] GrantResults)> PermissionsResults = new ConcurrentQueue<(int, string[], Permission[])>();

        public static void Init(Activity activity, Bundle bundle)
        {
            CurrentActivity = activity;
            AppContext = Application.Context ?? activity;
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) =>
            PermissionsResults.Enqueue((requestCode, permissions, grantResults));
    }
}
