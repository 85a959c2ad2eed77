// Stand-in for Android.Graphics.Bitmap: wraps an SKBitmap; Compress encodes it with SkiaSharp.
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public sealed class Bitmap : Java.Lang.Object
    {
        internal readonly SKBitmap SKBitmap;

        internal Bitmap(SKBitmap bitmap) { SKBitmap = bitmap; }

        /// <summary>
        /// Quality outside 0 to 100 is not rejected here, though Android throws
        /// IllegalArgumentException for it.
        /// </summary>
        public bool Compress(CompressFormat format, int quality, Stream stream) => SKBitmap.Encode(stream, format.Format, quality);

        public void Recycle() => SKBitmap.Dispose();

        protected override void Dispose(bool disposing) => SKBitmap.Dispose();

        public sealed class CompressFormat : Java.Lang.Enum
        {
            internal readonly SKEncodedImageFormat Format;
            CompressFormat(string name, SKEncodedImageFormat format) : base(name) { Format = format; }

            public static CompressFormat Jpeg { get; } = new CompressFormat("JPEG", SKEncodedImageFormat.Jpeg);
        }
    }
}
