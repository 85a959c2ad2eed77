using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;

namespace TelroVel.Droid.Services
{
	/// <summary>
	/// Started service that runs one cloud sync per start command.
	/// </summary>
	[Service]
	public class TaskManagerService : Service
	{
		CancellationTokenSource _cts;

		public override IBinder OnBind(Intent intent) { return null; }

		public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
		{
			_cts = new CancellationTokenSource();

			// The sync runs on the thread pool, so OnStartCommand returns to the main thread at
			// once; the cancel token cannot stop work already running.
			Task.Run(async () =>
			{
				try
				{
					await BackgroudProcess.CloudSyncManager.Sync(true);
				}
				catch (Exception e)
				{
					Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
				}
			}, _cts.Token);

			// Sticky asks the system to restart the service after it is killed, which runs the
			// sync again.
			return StartCommandResult.Sticky;
		}

		public override void OnDestroy()
		{
			if (_cts != null)
			{
				// Throws if the token was already cancelled, and then base.OnDestroy is not
				// reached.
				_cts.Token.ThrowIfCancellationRequested();

				_cts.Cancel();
			}
			base.OnDestroy();
		}
	}
}
