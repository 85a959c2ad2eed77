// Stand-in for Xamarin.Google.Android.Material: only the namespace the app imports (IGPopupWindow.cs) must exist.
namespace Google.Android.Material.BottomSheet
{
    public partial class BottomSheetDialog : Java.Lang.Object { }
}
