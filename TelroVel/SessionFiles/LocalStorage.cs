using System;
using System.IO;

namespace TelroVel.SessionFiles
{
    public static class LocalStorage
    {
        /// <summary>
        /// Temporary folder for the videos of the session being recorded, under the app's data folder.
        /// </summary>
        static string SessionVideoTemporaryFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SessionVideos", "Temp"); }
        }

        /// <summary>
        /// A new file name for a camera recording on each call; the folder is created when missing.
        /// </summary>
        public static string GetSessionVideoTemporaryCameraRecordingFileName(string extension)
        {
            Directory.CreateDirectory(SessionVideoTemporaryFolder);
            return Path.Combine(SessionVideoTemporaryFolder, $"camera_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.{extension}");
        }
    }
}
