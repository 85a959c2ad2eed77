using Xamarin.Forms;

namespace TelroVel.CustomControls
{
    /// <summary>
    /// Picker drawn plain, without underline or border.
    /// </summary>
    public class NormalPicker : Picker
    {
    }
}
