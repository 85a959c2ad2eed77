// Stand-in for AndroidX.Core's ContextCompat.GetDrawable (reads the app's drawable file; a <shape> becomes a GradientDrawable) and the namespaces the app imports.
using System.Globalization;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics.Drawables;

namespace AndroidX.Core.Content
{
    public partial class ContextCompat : Java.Lang.Object
    {
        static readonly XNamespace ns = "http://schemas.android.com/apk/res/android";

        public static Drawable GetDrawable(Context context, int id)
        {
            var file = Stubs.Host.ResourceFile(id);
            if (file == null) throw new Java.Lang.RuntimeException("Resource ID #0x" + id.ToString("x") + " not found");
            var root = file.EndsWith(".xml") ? XDocument.Load(file).Root : null;
            if (root?.Name.LocalName != "shape") return new PlaceholderDrawable();
            var density = context.Resources.DisplayMetrics.Density;
            var shape = new GradientDrawable();
            var solid = root.Element("solid")?.Attribute(ns + "color");
            if (solid != null) shape.SetColor(ParseColor(solid.Value));
            var radius = root.Element("corners")?.Attribute(ns + "radius");
            if (radius != null) shape.SetCornerRadius(ParseDimension(radius.Value, density));
            return shape;
        }

        static int ParseColor(string value)
        {
            var hex = value.TrimStart('#');
            if (hex.Length <= 4) hex = string.Concat(System.Linq.Enumerable.Select(hex, c => new string(c, 2)));
            var argb = uint.Parse(hex, NumberStyles.HexNumber);
            return (int)(hex.Length == 6 ? argb | 0xFF000000 : argb);
        }

        static float ParseDimension(string value, float density)
        {
            var m = System.Text.RegularExpressions.Regex.Match(value, @"^([-\d.]+)([a-z]*)$");
            var number = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return m.Groups[2].Value is "dp" or "dip" or "sp" ? number * density : number;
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
