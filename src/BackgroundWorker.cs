/*
 * Runs CloudSyncManager.Sync(true) on the thread pool and blocks DoWork until it ends. Any
 * exception, wrapped by Wait in an AggregateException, goes to App Center Crashes, and the work
 * still reports success.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using AndroidX.Work;

namespace TelroVel.Droid
{
	/// <summary>
	/// Periodic WorkManager job that runs one background cloud sync.
	/// </summary>
	public class BackgroundWorker : Worker
	{
		public BackgroundWorker(Context context, WorkerParameters workerParams) : base(context, workerParams)
		{
		}

		public override Result DoWork()
		{
			try
			{
				Task.Run(() => BackgroudProcess.CloudSyncManager.Sync(true)).Wait();
			}
			catch (Exception e)
			{
				Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
			}

			return Result.InvokeSuccess();
		}
	}
}
