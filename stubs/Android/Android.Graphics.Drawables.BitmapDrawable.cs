// Stand-in for Mono.Android's BitmapDrawable and Resources.GetDrawable: an image file in the app's drawables becomes a BitmapDrawable, anything else what ContextCompat reads.
using Android.Graphics;
using Android.Graphics.Drawables;
using SkiaSharp;

namespace Android.Graphics.Drawables
{
    public partial class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Android.Content.Res.Resources res, Bitmap bitmap) { Bitmap = bitmap; }
        public Bitmap Bitmap { get; set; }
    }
}

namespace Android.Content.Res
{
    public partial class Resources
    {
        public virtual Drawable GetDrawable(int id)
        {
            var file = Stubs.Host.ResourceFile(id);
            return file != null && !file.EndsWith(".xml")
                ? new BitmapDrawable(this, new Bitmap(SKBitmap.Decode(file)))
                : AndroidX.Core.Content.ContextCompat.GetDrawable(Android.App.Application.Context, id);
        }
    }
}
