// Stand-in for Xamarin.AndroidX.Work (WorkManager): keeps the unique periodic work enqueued; the host runs a worker when asked.
using System;
using System.Collections.Concurrent;
using System.Linq;
using Android.Content;

namespace AndroidX.Work
{
    public interface IOperation : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable { }

    public sealed class NetworkType : Java.Lang.Enum
    {
        NetworkType(string name) : base(name) { }
        public static NetworkType Unmetered { get; } = new NetworkType("UNMETERED");
    }

    public sealed class ExistingPeriodicWorkPolicy : Java.Lang.Enum
    {
        /// <summary>
        /// Only REPLACE is listed here, unlike WorkManager, which also defines KEEP.
        /// </summary>
        static readonly ExistingPeriodicWorkPolicy[] values = { new ExistingPeriodicWorkPolicy("REPLACE") };
        ExistingPeriodicWorkPolicy(string name) : base(name) { }
        public static ExistingPeriodicWorkPolicy[] Values() => (ExistingPeriodicWorkPolicy[])values.Clone();
    }

    public sealed class Constraints : Java.Lang.Object
    {
        bool batteryNotLow;
        public NetworkType RequiredNetworkType { get; private set; }
        public bool RequiresBatteryNotLow() => batteryNotLow;

        public sealed class Builder : Java.Lang.Object
        {
            readonly Constraints constraints = new Constraints();
            public Builder SetRequiresBatteryNotLow(bool requiresBatteryNotLow) { constraints.batteryNotLow = requiresBatteryNotLow; return this; }
            public Builder SetRequiredNetworkType(NetworkType networkType) { constraints.RequiredNetworkType = networkType; return this; }
            /// <summary>
            /// The builder hands back the one Constraints it fills, so setters called after Build
            /// change what was already built; WorkManager's Build makes a new object each time.
            /// </summary>
            public Constraints Build() => constraints;
        }
    }

    public abstract class WorkRequest : Java.Lang.Object
    {
        internal WorkRequest() { }
    }

    public sealed class PeriodicWorkRequest : WorkRequest
    {
        public Type WorkerType { get; private set; }
        public TimeSpan RepeatInterval { get; private set; }
        public Constraints Constraints { get; private set; }

        public sealed class Builder : Java.Lang.Object
        {
            readonly PeriodicWorkRequest request = new PeriodicWorkRequest();
            public static Builder From<TWorker>(TimeSpan repeatInterval) where TWorker : Worker
            {
                var builder = new Builder();
                builder.request.WorkerType = typeof(TWorker);
                // The interval is kept as given, unlike WorkManager, which raises any periodic
                // interval under 15 minutes to 15 minutes.
                builder.request.RepeatInterval = repeatInterval;
                return builder;
            }
            public Builder SetConstraints(Constraints constraints) { request.Constraints = constraints; return this; }
            /// <summary>
            /// Build returns the same request on every call, whereas WorkManager builds a new
            /// request with its own id each time.
            /// </summary>
            public PeriodicWorkRequest Build() => request;
        }
    }

    public sealed class WorkerParameters : Java.Lang.Object
    {
        internal WorkerParameters() { }
    }

    public abstract class ListenableWorker : Java.Lang.Object
    {
        protected ListenableWorker(Context appContext, WorkerParameters workerParams) { ApplicationContext = appContext; }
        public Context ApplicationContext { get; }

        public abstract class Result : Java.Lang.Object
        {
            readonly string kind;
            Result(string kind) { this.kind = kind; }
            public static Result InvokeSuccess() => new Outcome("Success");
            public override string ToString() => kind;
            sealed class Outcome : Result { public Outcome(string kind) : base(kind) { } }
        }
    }

    public abstract class Worker : ListenableWorker
    {
        protected Worker(Context context, WorkerParameters workerParams) : base(context, workerParams) { }
        public abstract Result DoWork();
    }

    public abstract class WorkManager : Java.Lang.Object
    {
        static readonly WorkManager instance = new Default();
        /// <summary>Unique periodic work by name, as enqueued (the last enqueue under a name wins, as REPLACE does).</summary>
        public readonly ConcurrentDictionary<string, (ExistingPeriodicWorkPolicy Policy, PeriodicWorkRequest Request)> PeriodicWork = new ConcurrentDictionary<string, (ExistingPeriodicWorkPolicy, PeriodicWorkRequest)>();

        public static WorkManager GetInstance(Context context) => instance;

        public IOperation EnqueueUniquePeriodicWork(string uniqueWorkName, ExistingPeriodicWorkPolicy existingPeriodicWorkPolicy, PeriodicWorkRequest request)
        {
            if (existingPeriodicWorkPolicy?.ToString() == "KEEP" && PeriodicWork.ContainsKey(uniqueWorkName)) return new Operation();
            PeriodicWork[uniqueWorkName] = (existingPeriodicWorkPolicy, request);
            return new Operation();
        }

        /// <summary>Runs the enqueued work once, as the scheduler does when its time and constraints are met: on a worker thread.</summary>
        public ListenableWorker.Result Run(string uniqueWorkName)
        {
            var request = PeriodicWork[uniqueWorkName].Request;
            var worker = (Worker)Activator.CreateInstance(request.WorkerType, Android.App.Application.Context, new WorkerParameters());
            return System.Threading.Tasks.Task.Run(worker.DoWork).GetAwaiter().GetResult();
        }

        sealed class Default : WorkManager { }
        sealed class Operation : Java.Lang.Object, IOperation { }
    }
}
