namespace TelroVel.Gestures
{
    /// <summary>Platform metrics: the default label font and the conversion between dp and device pixels.</summary>
    public interface INativeResourceProvider
    {
        string GetDefaultLabelFontFamilyName();
        double GetDefaultLabelFontSize();
        double ToPlatformPixels(double dip);
        double FromPlatformPixels(double px);
    }
}
