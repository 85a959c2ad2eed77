// Stand-in for SkiaSharp.Views.Android's AndroidExtensions.ToSKBitmap over the Bitmap stand-in.
namespace SkiaSharp.Views.Android
{
    public static class AndroidExtensions
    {
        public static SKBitmap ToSKBitmap(this global::Android.Graphics.Bitmap bitmap) => bitmap.SKBitmap.Copy();
    }
}
