namespace TelroVel.ViewModels.Shared
{
    /// <summary>A video of the device's gallery (listed on platforms with limited photo access).</summary>
    public class VideoGalleryItemViewModel
    {
    }
}
