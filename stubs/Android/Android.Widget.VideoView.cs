// Stand-in for Android.Widget's VideoView, MediaController, RelativeLayout.LayoutParams and LayoutRules, and Android.Views.SurfaceView: a view that plays through the stand-in MediaPlayer.
using System;
using Android.Media;

namespace Android.Views
{
    public partial class SurfaceView : View
    {
        public SurfaceView(Android.Content.Context context) : base(context) { }
    }
}

namespace Android.Widget
{
    public enum LayoutRules { CenterInParent = 13 }

    public partial class RelativeLayout
    {
        public new partial class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int w, int h) : base(w, h) { }
            public virtual void AddRule(LayoutRules verb) { }
        }
    }

    public partial class MediaController : FrameLayout
    {
        public MediaController(Android.Content.Context context) : base(context) { }

        /// <summary>The player the controls drive (kept for the host to read).</summary>
        public IMediaPlayerControl Player { get; private set; }

        public virtual void SetMediaPlayer(IMediaPlayerControl player) => Player = player;

        public interface IMediaPlayerControl : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable { }
    }

    public partial class VideoView : Android.Views.SurfaceView, MediaController.IMediaPlayerControl
    {
        MediaPlayer player;
        bool ready, playWhenReady;
        MediaPlayer.IOnErrorListener errorListener;

        public VideoView(Android.Content.Context context) : base(context) { }

        /// <summary>Raised on the main looper once the video is prepared; the sender is its MediaPlayer.</summary>
        public event EventHandler Prepared;

        /// <summary>The transport controls and the video last set (kept for the host to read).</summary>
        public MediaController MediaController { get; private set; }
        public string VideoSource { get; private set; }

        public virtual bool IsPlaying => ready && player.IsPlaying;
        public virtual int CurrentPosition => ready ? player.CurrentPosition : 0;
        public virtual int Duration => ready ? player.Duration : -1;

        public virtual void SetVideoPath(string path) => Open(path);
        public virtual void SetVideoURI(Android.Net.Uri uri) => Open(uri.ToString());
        public virtual void SetOnErrorListener(MediaPlayer.IOnErrorListener l) => errorListener = l;
        public virtual void SetMediaController(MediaController controller) => MediaController = controller;

        void Open(string source)
        {
            player?.Release();
            ready = false;
            VideoSource = source;
            player = new MediaPlayer();
            player.OnPrepared = mp =>
            {
                ready = true;
                Prepared?.Invoke(mp, EventArgs.Empty);
                if (playWhenReady) Start();
            };
            player.OnError = (mp, what, extra) =>
            {
                ready = playWhenReady = false;
                errorListener?.OnError(mp, what, extra);
                return true;
            };
            player.OnCompletion = mp => playWhenReady = false;
            player.SetDataSource(Context, source);
            player.PrepareAsync();
        }

        /// <summary>Plays now if the video is prepared, else once it is.</summary>
        public virtual void Start()
        {
            if (ready) player.Start();
            playWhenReady = true;
        }

        public virtual void Pause()
        {
            if (ready) player.Pause();
            playWhenReady = false;
        }

        // Leaving the window destroys the surface, which releases the player.
        internal override void Detach() => StopPlayback();

        public virtual void StopPlayback()
        {
            player?.Release();
            player = null;
            ready = playWhenReady = false;
        }
    }
}
