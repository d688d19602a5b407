/*
 * Holds the program's folder paths: a data folder under the local application data folder with a
 * Temp folder inside it, and a downloads folder that starts as the user's Downloads folder and
 * takes the settings' output folder once RefreshDownloadsPath runs.
 */
using System;
using System.IO;

namespace YTDDownloader
{
    public static class AppPaths
    {
        public static readonly string AppDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "YTDDownloader");

        public static readonly string TempPath = Path.Combine(AppDataPath, "Temp");

        private static readonly string UserDownloadsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        public static string DownloadsPath { get; private set; } = UserDownloadsPath;

        public static void InitializeDirectories()
        {
            Directory.CreateDirectory(AppDataPath);
            Directory.CreateDirectory(TempPath);
            // Creates whichever downloads folder is set at the moment of the call, so
            // AppSettings.Load must run first for a custom output folder to be made.
            Directory.CreateDirectory(DownloadsPath);
        }

        public static void RefreshDownloadsPath()
        {
            DownloadsPath = AppSettings.Current.OutputFolder ?? UserDownloadsPath;
        }
    }
}
