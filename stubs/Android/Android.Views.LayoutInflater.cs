// Stand-in for Android.Views.LayoutInflater (builds views from the app's layout XML, each by its tag's class name) and View.FindViewById/RootView over the view tree.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Android.Views
{
    public partial class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        readonly Android.Content.Context context;

        protected LayoutInflater(Android.Content.Context context) { this.context = context; }

        public static LayoutInflater From(Android.Content.Context context) => new LayoutInflater(context);

        public virtual View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var file = Stubs.Host.ResourceFile(resource) ?? throw new Java.Lang.RuntimeException($"Resource ID #0x{resource:x} not found");
            // The top view is built with no parent, so, unlike Android, a given root neither
            // supplies its layout params nor decides their type.
            var view = Create(XDocument.Load(file).Root, null);
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        View Create(XElement element, ViewGroup parent)
        {
            string tag = element.Name.LocalName;
            string typeName = tag.Contains('.') ? tag : (tag == "View" ? "Android.Views." : "Android.Widget.") + tag;
            var type = typeof(LayoutInflater).Assembly.GetTypes().FirstOrDefault(t => string.Equals(t.FullName, typeName, StringComparison.OrdinalIgnoreCase))
                ?? throw new Java.Lang.RuntimeException($"Error inflating class {tag}");
            var view = (View)Activator.CreateInstance(type, context);

            var id = (string)element.Attribute(AndroidNs + "id");
            if (id != null) view.Id = Stubs.Host.ResourceId("id", id.Substring(id.IndexOf('/') + 1));

            int width = Dimension((string)element.Attribute(AndroidNs + "layout_width")), height = Dimension((string)element.Attribute(AndroidNs + "layout_height"));
            view.LayoutParameters = parent is AndroidX.ConstraintLayout.Widget.ConstraintLayout
                ? new AndroidX.ConstraintLayout.Widget.ConstraintLayout.LayoutParams(width, height)
                : new ViewGroup.LayoutParams(width, height);

            foreach (var child in element.Elements())
                ((ViewGroup)view).AddView(Create(child, (ViewGroup)view));
            return view;
        }

        /// <summary>
        /// Only match_parent is read; wrap_content, fixed sizes such as 48dp and any other value
        /// become WrapContent, where Android parses the dimension.
        /// </summary>
        static int Dimension(string value) => value == "match_parent" ? ViewGroup.LayoutParams.MatchParent : ViewGroup.LayoutParams.WrapContent;
    }

    public partial class View
    {
        public virtual View RootView => Parent is View parent ? parent.RootView : this;

        public T FindViewById<T>(int id) where T : View
        {
            if (id == NoId) return null;
            if (Id == id) return (T)this;
            if (this is ViewGroup group)
                for (int i = 0; i < group.ChildCount; i++)
                    if (group.GetChildAt(i).FindViewById<T>(id) is T found) return found;
            return null;
        }
    }
}
