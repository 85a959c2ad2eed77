// Stand-in for Android.Media.MediaMuxer: writes the given samples into an MP4 file with the own MP4 writer.
using System;

namespace Android.Media
{
    public sealed class MediaMuxer : Java.Lang.Object
    {
        enum State { Initialized, Started, Stopped, Released }

        readonly Mp4Writer writer;
        State state;
        int rotation;

        // Like Android, the file is created (emptied) here.
        public MediaMuxer(string path, MuxerOutputType format) { writer = new Mp4Writer(path); }

        public int AddTrack(MediaFormat format)
        {
            if (state != State.Initialized) throw new Java.Lang.IllegalStateException("Muxer is not initialized.");
            // Only formats read by this stub's extractor carry a sample entry, so a format built
            // with CreateVideoFormat and SetInteger is rejected here, while Android's muxer
            // accepts any format that describes the track.
            if (format.SampleEntry == null) throw new Java.Lang.IllegalStateException("Format has no sample entry: " + format);
            bool video = format.GetString(MediaFormat.KeyMime).StartsWith("video/");
            return writer.AddTrack(video, format.SampleEntry, format.Timescale > 0 ? format.Timescale : video ? 90000 : 1000000,
                format.GetInteger(MediaFormat.KeyWidth, 0), format.GetInteger(MediaFormat.KeyHeight, 0));
        }

        public void SetOrientationHint(int degrees)
        {
            if (degrees % 90 != 0 || degrees < 0 || degrees >= 360) throw new ArgumentException("Unsupported angle: " + degrees);
            if (state != State.Initialized) throw new Java.Lang.IllegalStateException("Can't set rotation degrees due to wrong state.");
            rotation = degrees;
        }

        public void Start()
        {
            if (state != State.Initialized) throw new Java.Lang.IllegalStateException("Can't start due to wrong state.");
            writer.Begin();
            state = State.Started;
        }

        /// <summary>A sample of size 0 (as the end-of-stream marker) adds nothing; negative times move every track later.</summary>
        public void WriteSampleData(int trackIndex, Java.Nio.ByteBuffer byteBuf, MediaCodec.BufferInfo bufferInfo)
        {
            if (bufferInfo.Size < 0 || bufferInfo.Size > byteBuf.Capacity) throw new ArgumentException("bufferInfo must specify a valid buffer offset and size");
            if (state != State.Started) throw new Java.Lang.IllegalStateException("Can't write, muxer is not started");
            if (bufferInfo.Size == 0) return;
            // bufferInfo.Offset is ignored, so the sample is always taken from the start of the
            // buffer, whereas Android reads it from that offset.
            writer.Write(trackIndex, byteBuf.Bytes.AsSpan(0, bufferInfo.Size), bufferInfo.PresentationTimeUs,
                bufferInfo.Flags.HasFlag(MediaCodecBufferFlags.KeyFrame));
        }

        public void Stop()
        {
            if (state != State.Started) throw new Java.Lang.IllegalStateException("Can't stop due to wrong state.");
            state = State.Stopped;
            writer.Finish(rotation);
        }

        public void Release()
        {
            if (state == State.Started) Stop();
            if (state != State.Stopped) writer.Abandon();
            state = State.Released;
        }
    }
}
