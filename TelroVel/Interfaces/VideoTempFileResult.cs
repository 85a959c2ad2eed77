namespace TelroVel.Interfaces
{
    /// <summary>A video copied into a temporary file: the name it had and where the copy is.</summary>
    public class VideoTempFileResult
    {
        public VideoTempFileResult(string originalFileName, string tempFilePath)
        {
            OriginalFileName = originalFileName;
            TempFilePath = tempFilePath;
        }

        public string OriginalFileName { get; }
        public string TempFilePath { get; }
    }
}
