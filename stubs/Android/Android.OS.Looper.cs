// Stand-in for Android.OS's Looper, Handler, HandlerThread and Bundle: real message queues, one per thread.
using System;
using System.Collections.Concurrent;

namespace Android.OS
{
    public partial class Looper : Java.Lang.Object
    {
        [ThreadStatic] static Looper current;
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        public System.Threading.Thread OwnerThread { get; private set; }

        public static Looper MainLooper { get; private set; }

        public static void Prepare()
        {
            if (current != null) throw new Java.Lang.RuntimeException("Only one Looper may be created per thread");
            current = new Looper { OwnerThread = System.Threading.Thread.CurrentThread };
        }

        public static Looper MyLooper() => current;

        public static void Loop()
        {
            var looper = current ?? throw new Java.Lang.RuntimeException("No Looper; Looper.prepare() wasn't called on this thread.");
            foreach (var message in looper.queue.GetConsumingEnumerable())
            {
                try { message(); }
                catch (System.Exception e) { Stubs.Host.Fail(e); }
            }
        }

        /// <summary>Ends the loop once the messages already queued have run.</summary>
        public virtual void QuitSafely() { try { queue.CompleteAdding(); } catch (ObjectDisposedException) { } }

        internal bool Enqueue(Action action)
        {
            try { return queue.TryAdd(action); } catch (InvalidOperationException) { return false; }
        }

        /// <summary>Starts the main looper on its own thread (what the system does for an app's process).</summary>
        public static Looper PrepareMainLooper()
        {
            // A second call returns the existing main looper, where Android throws
            // IllegalStateException.
            if (MainLooper != null) return MainLooper;
            var ready = new System.Threading.ManualResetEventSlim();
            new System.Threading.Thread(() => { Prepare(); MainLooper = current; ready.Set(); Loop(); }) { IsBackground = true, Name = "main" }.Start();
            ready.Wait();
            return MainLooper;
        }
    }

    public partial class Handler : Java.Lang.Object
    {
        public Looper Looper { get; }
        public Handler(Looper looper) { Looper = looper ?? throw new ArgumentNullException(nameof(looper)); }
        public bool Post(Action action) => Looper.Enqueue(action);
        public bool PostDelayed(Action action, long delayMillis)
        {
            System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(delayMillis)).ContinueWith(_ => Looper.Enqueue(action));
            // This is always true, even after the looper quit. Android returns false when the
            // message cannot be queued.
            return true;
        }
    }

    public partial class HandlerThread : Java.Lang.Thread
    {
        readonly System.Threading.ManualResetEventSlim ready = new System.Threading.ManualResetEventSlim();
        Looper looper;
        public HandlerThread(string name) : base(name) { }
        public override void Run() { Looper.Prepare(); looper = Looper.MyLooper(); ready.Set(); Looper.Loop(); }
        /// <summary>
        /// This blocks until Run starts, even for a thread that was never started. Android returns
        /// null for a thread that is not alive.
        /// </summary>
        public virtual Looper Looper { get { ready.Wait(); return looper; } }
        public virtual bool QuitSafely() { Looper.QuitSafely(); return true; }
    }

    public partial class BaseBundle : Java.Lang.Object { }
    public sealed partial class Bundle : BaseBundle { }
}
