using System;
using System.Threading.Tasks;

namespace TelroVel.BackgroudProcess
{
    public static class CloudSyncManager
    {
        /// <summary>When the last sync ran; null if none has.</summary>
        public static DateTime? LastSync { get; private set; }

        public static Task Sync(bool isBackground)
        {
            LastSync = DateTime.Now;
            return Task.CompletedTask;
        }
    }
}
