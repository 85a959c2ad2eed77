// Stand-in for Android.Media.MediaFormat and the media enums: a key/value map; the raw MP4 sample entry rides along for the muxer.
using System;
using System.Collections.Generic;

namespace Android.Media
{
    public enum MetadataKey
    {
        Duration = 9, VideoWidth = 18, VideoHeight = 19, Bitrate = 20, Date = 5, VideoRotation = 24,
        CaptureFramerate = 25, VideoFrameCount = 32
    }

    public enum Option { ClosestSync = 2, Closest = 3 }
    public enum MuxerOutputType { Mpeg4 = 0 }
    [Flags] public enum MediaExtractorSampleFlags { None = 0, Sync = 1 }
    public enum MediaExtractorSeekTo { PreviousSync = 0 }
    [Flags] public enum MediaCodecBufferFlags { None = 0, KeyFrame = 1, EndOfStream = 4 }

    public sealed class MediaFormat : Java.Lang.Object
    {
        public const string KeyMime = "mime";
        public const string KeyWidth = "width";
        public const string KeyHeight = "height";
        public const string KeyFrameRate = "frame-rate";
        public const string KeyMaxInputSize = "max-input-size";
        public const string KeyBitRate = "bitrate";
        public const string KeyColorFormat = "color-format";
        public const string KeyIFrameInterval = "i-frame-interval";
        public const string KeyAllowFrameDrop = "allow-frame-drop";
        public const string MimetypeVideoHevc = "video/hevc";

        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        // The MP4 sample entry (stsd) and media timescale of the track the format was read from.
        internal byte[] SampleEntry;
        internal int Timescale;

        public static MediaFormat CreateVideoFormat(string mime, int width, int height)
        {
            var format = new MediaFormat();
            format.values[KeyMime] = mime;
            format.values[KeyWidth] = width;
            format.values[KeyHeight] = height;
            return format;
        }

        public bool ContainsKey(string name) => values.ContainsKey(name);
        /// <summary>
        /// A missing key throws the general Java.Lang.RuntimeException here, while Android throws
        /// NullPointerException.
        /// </summary>
        public int GetInteger(string name) => values.TryGetValue(name, out var v) ? (int) v : throw new Java.Lang.RuntimeException("No integer for " + name);
        public int GetInteger(string name, int defaultValue) => values.TryGetValue(name, out var v) ? (int) v : defaultValue;
        /// <summary>
        /// A value of another type gives null here, whereas Android's getString throws
        /// ClassCastException.
        /// </summary>
        public string GetString(string name) => values.GetValueOrDefault(name) as string;
        public void SetInteger(string name, int value) => values[name] = value;
        internal void Set(string name, object value) => values[name] = value;
        public override string ToString() => string.Join(", ", values);
    }
}
