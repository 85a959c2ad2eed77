// Stand-in for Android.Media.MediaCodec.BufferInfo (the rest of MediaCodec is in MediaCodec.cs).
namespace Android.Media
{
    public sealed partial class MediaCodec
    {
        public sealed class BufferInfo : Java.Lang.Object
        {
            public MediaCodecBufferFlags Flags { get; set; }
            public int Size { get; set; }
            public long PresentationTimeUs { get; set; }
        }
    }
}
