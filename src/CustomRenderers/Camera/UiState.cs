namespace TelroVel.Droid.CustomRenderers.Camera
{
    /// <summary>
    /// What the capture UI shows: idle, recording, or a finished recording.
    /// </summary>
    public enum UiState
    {
        IDLE,
        RECORDING,
        FINALIZED
    }
}
