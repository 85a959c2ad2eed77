/*
 * Turns callback-style permission requests into awaitable tasks. Each request takes the next code,
 * stores its TaskCompletionSource under that code, then asks the activity. OnPermissionsResult
 * removes the entry for that code and completes the task with whether every permission was
 * granted. Both the counter and the dictionary change only under the lock on pending.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content.PM;
using TelroVel.Interfaces;

namespace TelroVel.Droid.Services
{
    /// <summary>
    /// Asks for runtime permissions through the activity; each request completes when MainActivity
    /// hands on the result for its request code.
    /// </summary>
    public class PermissionsService : IPermissionsService
    {
        private readonly MainActivity activity;
        private readonly Dictionary<int, TaskCompletionSource<bool>> pending = new Dictionary<int, TaskCompletionSource<bool>>();
        private int nextRequestCode = 2000;

        public PermissionsService(MainActivity activity)
        {
            this.activity = activity;
        }

        public Task<bool> RequestPermissionsAsync(params string[] permissions)
        {
            // Continuations run asynchronously, so code awaiting the task does not run inside
            // SetResult within the activity's result callback.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            int requestCode;
            lock (pending)
            {
                requestCode = nextRequestCode++;
                pending[requestCode] = tcs;
            }
            // The entry is stored before the request goes out, so even an immediate result finds
            // it.
            activity.RequestPermissions(permissions, requestCode);
            return tcs.Task;
        }

        public void OnPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            TaskCompletionSource<bool> tcs;
            lock (pending)
            {
                // An unknown or already answered code is ignored, and no task is completed.
                if (!pending.Remove(requestCode, out tcs))
                    return;
            }
            // An empty result means the request was cancelled.
            tcs.SetResult(grantResults.Length > 0 && grantResults.All(r => r == Permission.Granted));
        }
    }
}
