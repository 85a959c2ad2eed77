// Stand-in for Android's View members, TextView/ImageView/SearchView, the input/autofill enums and AutofillManager: plain widgets that keep what was set.
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Views
{
    [Flags]
    public enum GravityFlags { NoGravity = 0, CenterVertical = 16, Top = 48, Start = 8388611 }

    public enum ImportantForAutofill { Auto = 0, Yes = 1, No = 2 }

    public partial class View
    {
        static int lastId;
        string[] autofillHints;

        public static int GenerateViewId() => System.Threading.Interlocked.Increment(ref lastId);
        public virtual Drawable Background { get; set; }
        public virtual float Elevation { get; set; }
        public virtual ImportantForAutofill ImportantForAutofill { get; set; }
        public virtual void SetAutofillHints(params string[] autofillHints) => this.autofillHints = autofillHints;
        public virtual string[] GetAutofillHints() => autofillHints;

        /// <summary>Position of the view in its window: the sum of the layout offsets up to the root view.</summary>
        public virtual void GetLocationInWindow(int[] outLocation)
        {
            outLocation[0] = outLocation[1] = 0;
            for (View v = this; v != null; v = v.Parent as View)
            {
                outLocation[0] += v.Left;
                outLocation[1] += v.Top;
            }
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction { Done = 6 }

    [Flags]
    public enum ImeFlags { NoExtractUi = 268435456 }
}

namespace Android.Views.Autofill
{
    public sealed partial class AutofillManager : Java.Lang.Object
    {
        /// <summary>How often the autofill session was committed.</summary>
        public int Commits { get; private set; }
        public void Commit() => Commits++;
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes { ClassText = 1, TextFlagNoSuggestions = 524288 }
}

namespace Android.Widget
{
    public partial class TextView
    {
        bool? allCaps;
        public virtual ImeAction ImeOptions { get; set; }
        public virtual InputTypes InputType { get; set; } = InputTypes.ClassText;
        public virtual GravityFlags Gravity { get; set; } = GravityFlags.Top | GravityFlags.Start;
        public bool IsCursorVisible { get; private set; } = true;
        // Buttons take the theme's all-caps text until told otherwise.
        public bool IsAllCaps => allCaps ?? this is Button;

        /// <summary>In pixels: the theme's 14 sp.</summary>
        public virtual float TextSize => 14 * Context.Resources.DisplayMetrics.Density;

        public virtual void SetRawInputType(InputTypes type) => InputType = type;
        public virtual void SetCursorVisible(bool visible) => IsCursorVisible = visible;
        public virtual void SetAllCaps(bool allCaps) => this.allCaps = allCaps;
    }

    public partial class EditText
    {
        // The theme's underline, until the app sets another background.
        Drawable background = new PlaceholderDrawable();
        public override Drawable Background { get => background; set => background = value; }
    }

    public partial class ImageView
    {
        public virtual ColorFilter ColorFilter { get; private set; }
        public virtual void SetColorFilter(ColorFilter cf) => ColorFilter = cf;
        public void ClearColorFilter() => ColorFilter = null;
    }

    /// <summary>
    /// The framework's search view tree: search_bar > [badge, search button, search_edit_frame > [search icon,
    /// search_plate (the underline background) > [query text, close button]]].
    /// </summary>
    public partial class SearchView : LinearLayout
    {
        public SearchView(Context context) : base(context)
        {
            var plate = new LinearLayout(context) { Background = new PlaceholderDrawable() };
            plate.AddView(new EditText(context));
            plate.AddView(new ImageView(context));
            var editFrame = new LinearLayout(context);
            editFrame.AddView(new ImageView(context));
            editFrame.AddView(plate);
            var bar = new LinearLayout(context);
            bar.AddView(new TextView(context));
            bar.AddView(new ImageView(context));
            bar.AddView(editFrame);
            AddView(bar);
        }
    }
}
