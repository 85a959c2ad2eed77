// Stand-in for AndroidX.Core's ContextCompat.GetDrawable (reads the app's drawable file; a <shape> becomes a GradientDrawable) and the namespaces the app imports.
using System.Xml.Linq;
using Android.Content;
using Android.Graphics.Drawables;

namespace AndroidX.Core.Content
{
    public partial class ContextCompat : Java.Lang.Object
    {
        public static Drawable GetDrawable(Context context, int id)
        {
            var file = Stubs.Host.ResourceFile(id);
            if (file == null) throw new Java.Lang.RuntimeException("Resource ID #0x" + id.ToString("x") + " not found");
            var root = file.EndsWith(".xml") ? XDocument.Load(file).Root : null;
            return root?.Name.LocalName == "shape" ? new GradientDrawable() : new PlaceholderDrawable();
        }
    }
}

namespace AndroidX.Core.Content.Resources
{
    public static partial class ResourcesCompat { }
}

namespace AndroidX.Core.App
{
    public partial class ActivityCompat : AndroidX.Core.Content.ContextCompat { }
}
