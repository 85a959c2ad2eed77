// Stand-in for the system state behind connectivity, Wi-Fi, location, telephony, storage, dialogs and the permissions dialog: what a test or the example plays and reads.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Net;

namespace Android.App
{
    public partial class Activity
    {
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            lock (Stubs.Host.PermissionRequests) Stubs.Host.PermissionRequests.Add((this, permissions, requestCode));
        }
    }
}

namespace Stubs
{
    public static partial class Host
    {
        public static bool WifiEnabled = true;
        public static bool ActiveNetworkMetered;
        public static bool LocationEnabled = true;
        public static int SdkInt = 34;
        /// <summary>null: reading it is refused, as for an ordinary app since Android 10.</summary>
        public static string Imei = "358240051111110";
        /// <summary>When false, the volume holding a path can't be found (StorageManager throws).</summary>
        public static bool StorageVolumePresent = true;
        /// <summary>True: the video encoder reports a codec error when its stream ends.</summary>
        public static bool EncoderFails;
        public static readonly Dictionary<string, int> SecureSettings = new Dictionary<string, int>();

        /// <summary>Network requests the app made and has not unregistered, oldest first.</summary>
        public static readonly List<(NetworkRequest Request, ConnectivityManager.NetworkCallback Callback)> NetworkRequests = new();
        /// <summary>The network the process is bound to (null: the default network).</summary>
        public static Network BoundNetwork;
        public static readonly List<Android.App.Dialog> ShownDialogs = new List<Android.App.Dialog>();

        /// <summary>Permission requests waiting for the user's answer, oldest first.</summary>
        public static readonly List<(Android.App.Activity Activity, string[] Permissions, int RequestCode)> PermissionRequests = new();

        /// <summary>The user answers the oldest permission request; the activity gets the result on the main thread.</summary>
        public static void AnswerPermissionRequest(Android.Content.PM.Permission answer)
        {
            (Android.App.Activity Activity, string[] Permissions, int RequestCode) request;
            lock (PermissionRequests)
            {
                request = PermissionRequests[0];
                PermissionRequests.RemoveAt(0);
            }
            RunOnMain(() => request.Activity.OnRequestPermissionsResult(request.RequestCode, request.Permissions,
                System.Linq.Enumerable.Repeat(answer, request.Permissions.Length).ToArray()));
        }

        /// <summary>Answers the newest network request as the system does: OnAvailable with a new network, or OnUnavailable.</summary>
        public static Network AnswerNetworkRequest(bool available)
        {
            ConnectivityManager.NetworkCallback callback;
            lock (NetworkRequests)
            {
                if (NetworkRequests.Count == 0) throw new InvalidOperationException("no network request");
                callback = NetworkRequests[NetworkRequests.Count - 1].Callback;
            }
            var network = available ? new Network() : null;
            if (available) callback.OnAvailable(network); else callback.OnUnavailable();
            return network;
        }
    }
}
