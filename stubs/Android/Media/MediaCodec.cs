// Stand-in for Android.Media's MediaCodec device: a decoder that passes samples on without pixels, an HEVC encoder through ffmpeg/libx265.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Android.OS;
using Android.Views;
using Java.Nio;

namespace Android.Media
{
    public enum MediaCodecListKind { RegularCodecs = 0 }
    public enum MediaCodecCapabilities { Formatsurface = 0x7F000789 }
    [Flags] public enum MediaCodecConfigFlags { None = 0, Encode = 1 }
    public sealed class MediaCrypto : Java.Lang.Object { }

    public sealed class MediaCodecList : Java.Lang.Object
    {
        // The codecs of this device: decoders hand frames on without pixels, the encoders are ffmpeg's.
        static readonly Dictionary<string, string> decoders = new Dictionary<string, string> {
            ["video/avc"] = "c2.stub.avc.decoder", ["video/hevc"] = "c2.stub.hevc.decoder", ["audio/mp4a-latm"] = "c2.stub.aac.decoder" };
        static readonly Dictionary<string, string> encoders = new Dictionary<string, string> {
            ["video/hevc"] = "c2.stub.hevc.encoder", ["audio/mp4a-latm"] = "c2.stub.aac.encoder" };

        /// <summary>
        /// The list kind is ignored; the codecs are the fixed tables above.
        /// </summary>
        public MediaCodecList(MediaCodecListKind kind) { }

        public string FindDecoderForFormat(MediaFormat format) => decoders.GetValueOrDefault(format.GetString(MediaFormat.KeyMime));
        public string FindEncoderForFormat(MediaFormat format) => encoders.GetValueOrDefault(format.GetString(MediaFormat.KeyMime));
    }

    public sealed partial class MediaCodec : Java.Lang.Object
    {
        public abstract class Callback : Java.Lang.Object
        {
            public abstract void OnError(MediaCodec codec, CodecException e);
            public abstract void OnInputBufferAvailable(MediaCodec codec, int index);
            public abstract void OnOutputBufferAvailable(MediaCodec codec, int index, BufferInfo info);
            public abstract void OnOutputFormatChanged(MediaCodec codec, MediaFormat format);
        }

        public sealed class CodecException : Java.Lang.IllegalStateException
        {
            public CodecException(string message) : base(message) { }
        }

        const int InputBufferCount = 4;
        // Frames a decoder holds back to give them out in presentation order.
        const int ReorderDepth = 4;

        readonly bool encoder;
        Callback callback;
        Handler handler;
        MediaFormat format;
        Surface outputSurface;
        bool released;
        readonly Dictionary<int, (ByteBuffer Data, BufferInfo Info)> outputs = new Dictionary<int, (ByteBuffer, BufferInfo)>();
        int nextOutputIndex;
        readonly List<BufferInfo> reorder = new List<BufferInfo>();

        // Encoder: ffmpeg reading the frames drawn on the input surface, and the time of each frame.
        Process ffmpeg;
        string encodedFile;
        readonly List<long> frameTimesUs = new List<long>();

        MediaCodec(bool encoder)
        {
            this.encoder = encoder;
        }

        /// <summary>
        /// The mime type is ignored, so any type yields a codec, where Android throws when it can't
        /// create one for that type.
        /// </summary>
        public static MediaCodec CreateDecoderByType(string type) => new MediaCodec(false);
        public static MediaCodec CreateEncoderByType(string type) => new MediaCodec(true);

        public void SetCallback(Callback cb, Handler handler)
        {
            callback = cb;
            this.handler = handler;
        }

        /// <summary>
        /// Crypto and flags are ignored and nothing is checked against the codec's kind; only the
        /// format and output surface are kept.
        /// </summary>
        public void Configure(MediaFormat format, Surface surface, MediaCrypto crypto, MediaCodecConfigFlags flags)
        {
            this.format = format;
            outputSurface = surface;
        }

        public Surface CreateInputSurface() =>
            new Surface(format.GetInteger(MediaFormat.KeyWidth), format.GetInteger(MediaFormat.KeyHeight), EncodeFrame);

        public void Start()
        {
            if (!encoder)
                for (int i = 0; i < InputBufferCount; i++) { int index = i; Post(() => callback.OnInputBufferAvailable(this, index)); }
        }

        /// <summary>
        /// A null handler from SetCallback makes this throw NullReferenceException, where Android
        /// falls back to the codec's own looper; anything posted is dropped if Release runs before
        /// it.
        /// </summary>
        void Post(Action action) => handler.Post(() => { if (!released) action(); });

        /// <summary>
        /// Each call gives a fresh buffer whose bytes the codec never reads; QueueInputBuffer keeps
        /// only the size, time and flags.
        /// </summary>
        public ByteBuffer GetInputBuffer(int index)
        {
            int size = format.ContainsKey(MediaFormat.KeyMaxInputSize) ? format.GetInteger(MediaFormat.KeyMaxInputSize)
                : format.GetInteger(MediaFormat.KeyWidth) * format.GetInteger(MediaFormat.KeyHeight) * 3 / 2;
            return ByteBuffer.Allocate(size);
        }

        /// <summary>Takes a sample and gives it out with its time and flags in presentation order (no pixels are made).</summary>
        public void QueueInputBuffer(int index, int offset, int size, long presentationTimeUs, MediaCodecBufferFlags flags)
        {
            var info = new BufferInfo { Size = size, PresentationTimeUs = presentationTimeUs, Flags = flags };
            bool end = flags.HasFlag(MediaCodecBufferFlags.EndOfStream);
            if (size > 0) reorder.Add(info);
            reorder.Sort((a, b) => a.PresentationTimeUs.CompareTo(b.PresentationTimeUs));
            while (reorder.Count > (end ? 0 : ReorderDepth))
            {
                var next = reorder[0];
                reorder.RemoveAt(0);
                GiveOutput(null, next);
            }
            if (end) GiveOutput(null, new BufferInfo { PresentationTimeUs = presentationTimeUs, Flags = MediaCodecBufferFlags.EndOfStream });
            else Post(() => callback.OnInputBufferAvailable(this, index));
        }

        void GiveOutput(ByteBuffer data, BufferInfo info)
        {
            int index;
            lock (outputs) outputs[index = nextOutputIndex++] = (data, info);
            Post(() => callback.OnOutputBufferAvailable(this, index, info));
        }

        public ByteBuffer GetOutputBuffer(int index)
        {
            lock (outputs) return outputs[index].Data;
        }

        /// <summary>A decoder rendering a buffer signals the frame, with its time, to the SurfaceTexture behind its output Surface.</summary>
        public void ReleaseOutputBuffer(int index, bool render)
        {
            BufferInfo info;
            lock (outputs) { info = outputs[index].Info; outputs.Remove(index); }
            if (render && outputSurface?.Texture != null) outputSurface.Texture.QueueFrame(info.PresentationTimeUs * 1000);
        }

        void EncodeFrame(byte[] rgbaBottomUp, long presentationTimeNs)
        {
            if (ffmpeg == null)
            {
                encodedFile = Path.Combine(Path.GetTempPath(), "encoder-" + Guid.NewGuid().ToString("N") + ".mp4");
                int fps = format.GetInteger(MediaFormat.KeyFrameRate);
                int keyint = Math.Max(1, format.GetInteger(MediaFormat.KeyIFrameInterval, 1) * fps);
                ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-hide_banner -loglevel error -f rawvideo -pix_fmt rgba " +
                    $"-s {format.GetInteger(MediaFormat.KeyWidth)}x{format.GetInteger(MediaFormat.KeyHeight)} -r {fps} -i - -vf vflip " +
                    $"-c:v libx265 -b:v {format.GetInteger(MediaFormat.KeyBitRate, 2000000)} -x265-params bframes=0:keyint={keyint}:log-level=error " +
                    $"-pix_fmt yuv420p -fps_mode passthrough -y {encodedFile}") { RedirectStandardInput = true, RedirectStandardError = true });
                ffmpeg.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.Error.WriteLine("encoder: " + e.Data); };
                ffmpeg.BeginErrorReadLine();
            }
            ffmpeg.StandardInput.BaseStream.Write(rgbaBottomUp);
            frameTimesUs.Add(presentationTimeNs / 1000);
        }

        /// <summary>Ends the stream: the packets ffmpeg made are given out after the output format, each with its frame's time.</summary>
        public void SignalEndOfInputStream() => Post(() =>
        {
            if (ffmpeg != null)
            {
                ffmpeg.StandardInput.Close();
                ffmpeg.WaitForExit();
                if (ffmpeg.ExitCode != 0 || Stubs.Host.EncoderFails) { callback.OnError(this, new CodecException("encoder failed, ffmpeg exited with " + ffmpeg.ExitCode)); return; }
                var extractor = new MediaExtractor();
                extractor.SetDataSource(encodedFile);
                extractor.SelectTrack(0);
                callback.OnOutputFormatChanged(this, extractor.GetTrackFormat(0));
                for (int i = 0; i < frameTimesUs.Count && extractor.SampleTrackIndex >= 0; i++)
                {
                    var data = ByteBuffer.Allocate((int) extractor.SampleSize);
                    int size = extractor.ReadSampleData(data, 0);
                    var flags = ((int) extractor.SampleFlags & 1) != 0 ? MediaCodecBufferFlags.KeyFrame : MediaCodecBufferFlags.None;
                    GiveOutput(data, new BufferInfo { Size = size, PresentationTimeUs = frameTimesUs[i], Flags = flags });
                    extractor.Advance();
                }
                extractor.Release();
            }
            GiveOutput(null, new BufferInfo { Flags = MediaCodecBufferFlags.EndOfStream });
        });

        public void Release()
        {
            released = true;
            if (ffmpeg != null && !ffmpeg.HasExited) ffmpeg.Kill();
            if (encodedFile != null) File.Delete(encodedFile);
        }
    }
}
