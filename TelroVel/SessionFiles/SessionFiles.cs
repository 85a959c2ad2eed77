namespace TelroVel.SessionFiles
{
    // The recording screen imports this namespace (RBCaptureFragment.cs) but uses none of its types;
    // this internal type only makes the namespace exist.
    internal static class NamespaceMarker
    {
    }
}
