using Xamarin.Forms;

namespace TelroVel.CustomControls
{
    /// <summary>
    /// Image drawn in one colour; Transparent leaves it untinted.
    /// </summary>
    public class TintedImage : Image
    {
        public static readonly BindableProperty TintColorProperty =
            BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(TintedImage), Color.Transparent);

        public Color TintColor
        {
            get { return (Color)GetValue(TintColorProperty); }
            set { SetValue(TintColorProperty, value); }
        }
    }
}
