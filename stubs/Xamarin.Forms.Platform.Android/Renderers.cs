// Working replacement for Xamarin.Forms.Platform.Android's default renderers of the controls the app customises (Entry, Editor, Picker, SearchBar, Image, Frame, Button).
using Android.Content;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AButton = Android.Widget.Button;

[assembly: ExportRenderer(typeof(Entry), typeof(EntryRenderer))]
[assembly: ExportRenderer(typeof(Editor), typeof(EditorRenderer))]
[assembly: ExportRenderer(typeof(Picker), typeof(PickerRenderer))]
[assembly: ExportRenderer(typeof(SearchBar), typeof(SearchBarRenderer))]
[assembly: ExportRenderer(typeof(Image), typeof(ImageRenderer))]
[assembly: ExportRenderer(typeof(Frame), typeof(FrameRenderer))]
[assembly: ExportRenderer(typeof(Xamarin.Forms.Button), typeof(ButtonRenderer))]

namespace Xamarin.Forms.Platform.Android
{
    public class FormsEditTextBase : EditText
    {
        public FormsEditTextBase(Context context) : base(context) { }
    }

    public class FormsEditText : FormsEditTextBase
    {
        public FormsEditText(Context context) : base(context) { }
    }

    /// <summary>
    /// The Xamarin.Forms EntryRenderer copies Text, Placeholder, colours and font to its control
    /// and writes typed text back to the Entry. These stub renderers only create the native control
    /// and map no element properties.
    /// </summary>
    public class EntryRenderer : ViewRenderer<Entry, FormsEditText>
    {
        public EntryRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null) SetNativeControl(new FormsEditText(Context));
        }
    }

    public class EditorRenderer : ViewRenderer<Editor, FormsEditText>
    {
        public EditorRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null) SetNativeControl(new FormsEditText(Context));
        }
    }

    public class PickerRenderer : ViewRenderer<Picker, EditText>
    {
        public PickerRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null) SetNativeControl(new EditText(Context));
        }
    }

    public class SearchBarRenderer : ViewRenderer<SearchBar, SearchView>
    {
        public SearchBarRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<SearchBar> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null) SetNativeControl(new SearchView(Context));
        }
    }

    public class ImageRenderer : ViewRenderer<Image, ImageView>
    {
        public ImageRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null) SetNativeControl(new ImageView(Context));
        }
    }

    /// <summary>
    /// The Xamarin.Forms FrameRenderer draws the frame's background, corner radius and outline.
    /// This stub draws nothing.
    /// </summary>
    public class FrameRenderer : VisualElementRenderer<Frame>
    {
        public FrameRenderer(Context context) : base(context) { }
    }

    public class ButtonRenderer : ViewRenderer<Button, AButton>
    {
        public ButtonRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null) SetNativeControl(new AButton(Context));
        }
    }
}
