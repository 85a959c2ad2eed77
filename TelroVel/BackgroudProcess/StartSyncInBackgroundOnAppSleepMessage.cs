namespace TelroVel.BackgroudProcess.Messages
{
    /// <summary>Sent as "StartSync" when the app goes to sleep, so the platform starts a background sync.</summary>
    public class StartSyncInBackgroundOnAppSleepMessage
    {
    }
}
