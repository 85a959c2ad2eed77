// Stand-in for Android.Media.MediaPlayer (+listeners), MediaError, MediaPlayerSeekMode and PlaybackParams: a plain player that reads the clip's duration and moves its position with the clock.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.OS;

namespace Android.Media
{
    public enum MediaError { Unknown = 1, Io = -1004 }

    public enum MediaPlayerSeekMode { Closest = 3 }

    public sealed partial class PlaybackParams : Java.Lang.Object
    {
        public float Speed { get; private set; } = 1f;
        /// <summary>
        /// Negative speeds are accepted here. Android rejects them with IllegalArgumentException
        /// when the params are set on a player.
        /// </summary>
        public PlaybackParams SetSpeed(float speed) { Speed = speed; return this; }
    }

    public partial class MediaPlayer : Java.Lang.Object
    {
        enum State { Idle, Preparing, Prepared, Started, Paused, Completed, Error }

        static long Now => System.Environment.TickCount64;

        // Events go to the looper of the thread that made the player.
        readonly Handler handler = new Handler(Looper.MyLooper() ?? Looper.MainLooper);
        State state;
        string file;
        int duration, generation;
        long basePosition, startedAt;
        PlaybackParams playbackParams = new PlaybackParams();
        IOnSeekCompleteListener seekListener;
        internal Action<MediaPlayer> OnPrepared, OnCompletion;
        internal Func<MediaPlayer, MediaError, int, bool> OnError;

        public virtual bool Looping { get; set; }
        internal bool IsPlaying => state == State.Started;
        internal int Duration => duration;
        internal int CurrentPosition => (int)Position();

        public virtual PlaybackParams PlaybackParams
        {
            get => playbackParams;
            set
            {
                basePosition = Position();
                startedAt = Now;
                playbackParams = value;
                if (state == State.Started) ScheduleEnd();
            }
        }

        public virtual void SetOnSeekCompleteListener(IOnSeekCompleteListener listener) => seekListener = listener;
        public virtual void SetOnCompletionListener(IOnCompletionListener listener) => OnCompletion = listener == null ? null : listener.OnCompletion;

        /// <summary>A path, a file:// URI or android.resource://package/raw/name (a file under Resources/raw beside the program).</summary>
        internal void SetDataSource(Android.Content.Context context, string source)
        {
            var uri = System.Uri.TryCreate(source, UriKind.Absolute, out var u) ? u : null;
            var raw = Path.Combine(AppContext.BaseDirectory, "Resources", "raw");
            // A path that does not exist, or a URI matching none of these cases, is accepted here
            // and fails only later, in PrepareAsync through OnError. Android's setDataSource
            // throws at once for a local file it cannot open.
            if (uri == null || uri.IsFile) file = uri?.LocalPath ?? source;
            else if (uri.Scheme == "android.resource" && string.Equals(uri.Host, context.PackageName, StringComparison.OrdinalIgnoreCase) && uri.Segments.Length == 3 && uri.Segments[1] == "raw/" && Directory.Exists(raw))
                file = Directory.GetFiles(raw, uri.Segments[2] + ".*").FirstOrDefault();
            else file = null;
        }

        /// <summary>Reads the duration off the looper, then reports Prepared or an error on it.</summary>
        internal void PrepareAsync()
        {
            state = State.Preparing;
            int g = generation;
            Task.Run(() => ProbeDuration(file)).ContinueWith(t => handler.Post(() =>
            {
                if (g != generation) return;
                if (t.Result is int ms)
                {
                    duration = ms;
                    state = State.Prepared;
                    OnPrepared?.Invoke(this);
                }
                else
                {
                    state = State.Error;
                    if (!(OnError?.Invoke(this, MediaError.Unknown, (int)MediaError.Io) ?? false)) OnCompletion?.Invoke(this);
                }
            }));
        }

        // The duration from the same MP4 reader MediaMetadataRetriever uses; null for a file it can't read.
        static int? ProbeDuration(string path)
        {
            try { return (int)(new Mp4File(path).DurationUs / 1000); }
            catch (System.Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException) { return null; }
        }

        internal void Start()
        {
            if (basePosition >= duration) basePosition = 0;
            state = State.Started;
            startedAt = Now;
            ScheduleEnd();
        }

        internal void Pause()
        {
            if (state != State.Started) return;
            basePosition = Position();
            state = State.Paused;
            generation++;
        }

        internal void Release()
        {
            state = State.Idle;
            generation++;
        }

        /// <summary>
        /// The mode is ignored, and every seek lands on the exact clamped millisecond.
        /// </summary>
        public virtual void SeekTo(long msec, MediaPlayerSeekMode mode)
        {
            if (state == State.Idle) throw new Java.Lang.IllegalStateException("seekTo called on a released player");
            basePosition = Math.Clamp(msec, 0, duration);
            startedAt = Now;
            if (state == State.Started) ScheduleEnd();
            handler.Post(() => seekListener?.OnSeekComplete(this));
        }

        long Position() => state == State.Started
            ? Math.Min(duration, basePosition + (long)((Now - startedAt) * playbackParams.Speed))
            : basePosition;

        /// <summary>Completion, or the jump back to the start when looping, when the clock reaches the end.</summary>
        void ScheduleEnd()
        {
            int g = ++generation;
            // With a speed of 0 the position freezes and no end is scheduled, but the state stays
            // Started, so IsPlaying stays true. Android treats a speed of 0 as a pause.
            if (playbackParams.Speed <= 0) return;
            handler.PostDelayed(() =>
            {
                if (g != generation) return;
                basePosition = Looping ? 0 : duration;
                startedAt = Now;
                if (Looping) ScheduleEnd();
                else
                {
                    state = State.Completed;
                    OnCompletion?.Invoke(this);
                }
            }, (long)Math.Ceiling((duration - basePosition) / playbackParams.Speed));
        }

        public interface IOnCompletionListener : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable
        {
            void OnCompletion(MediaPlayer mp);
        }

        public interface IOnErrorListener : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable
        {
            bool OnError(MediaPlayer mp, [Android.Runtime.GeneratedEnum] MediaError what, int extra);
        }

        public interface IOnSeekCompleteListener : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable
        {
            void OnSeekComplete(MediaPlayer mp);
        }
    }
}
