// Stand-in for Android.Views.Surface and Android.Graphics.SurfaceTexture: frame hand-over between codecs and GL, no pixel buffers.
using System;

namespace Android.Views
{
    public class Surface : Java.Lang.Object
    {
        // A codec's input surface: its size and what receives each frame drawn on it (RGBA rows bottom-up, time in ns).
        internal int Width, Height;
        internal Action<byte[], long> Consumer;
        internal Android.Graphics.SurfaceTexture Texture;

        internal Surface(int width, int height, Action<byte[], long> consumer) { Width = width; Height = height; Consumer = consumer; }
        public Surface(Android.Graphics.SurfaceTexture surfaceTexture) { Texture = surfaceTexture; }

        public virtual void Release() { }
    }
}

namespace Android.Graphics
{
    public class SurfaceTexture : Java.Lang.Object
    {
        public interface IOnFrameAvailableListener : Android.Runtime.IJavaObject, IDisposable, Java.Interop.IJavaPeerable
        {
            void OnFrameAvailable(SurfaceTexture surfaceTexture);
        }

        readonly int texName;
        IOnFrameAvailableListener listener;
        Android.OS.Handler handler;
        long queuedTimestamp;

        public SurfaceTexture(int texName) { this.texName = texName; }

        /// <summary>Time of the frame latched by the last UpdateTexImage, in nanoseconds.</summary>
        public virtual long Timestamp { get; private set; }

        public virtual void SetOnFrameAvailableListener(IOnFrameAvailableListener listener, Android.OS.Handler handler)
        {
            this.listener = listener;
            this.handler = handler;
        }

        /// <summary>Latches the newest queued frame; the producers here give no pixels, so the texture keeps sampling black.</summary>
        public virtual void UpdateTexImage()
        {
            lock (this) Timestamp = queuedTimestamp;
        }

        /// <summary>A producer (the decoder rendering an output buffer) queued a frame.</summary>
        internal void QueueFrame(long timestampNs)
        {
            lock (this) queuedTimestamp = timestampNs;
            var l = listener;
            if (l == null) return;
            if (handler != null) handler.Post(() => l.OnFrameAvailable(this));
            else l.OnFrameAvailable(this);
        }
    }
}
