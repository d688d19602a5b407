/*
 * Keeps the user's settings in one shared Current instance, stored as indented JSON in
 * settings.json inside the data folder. Load replaces Current, and falls back to defaults when the
 * file is missing, unreadable or holds null; it then refreshes AppPaths.DownloadsPath. Save writes
 * Current back.
 */
using System;
using System.IO;
using System.Windows;
using Newtonsoft.Json;

namespace YTDDownloader
{
    public class AppSettings
    {
        private static readonly string SettingsFile = Path.Combine(AppPaths.AppDataPath, "settings.json");

        public static AppSettings Current { get; private set; } = new AppSettings();

        public string Theme { get; set; } = "Light";
        public string OutputFolder { get; set; }
        public double WindowWidth { get; set; } = 1000;
        public double WindowHeight { get; set; } = 700;
        /// <summary>
        /// NaN is WPF's value for a window position that was never set.
        /// </summary>
        public double WindowLeft { get; set; } = double.NaN;
        public double WindowTop { get; set; } = double.NaN;
        public WindowState WindowState { get; set; } = WindowState.Normal;

        public static void Load()
        {
            try
            {
                Current = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(SettingsFile)) ?? new AppSettings();
            }
            catch (Exception)
            {
                Current = new AppSettings();
            }
            AppPaths.RefreshDownloadsPath();
        }

        public static void Save()
        {
            // Creating the data folder here lets Save succeed even when
            // AppPaths.InitializeDirectories has not run yet.
            Directory.CreateDirectory(AppPaths.AppDataPath);
            File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(Current, Formatting.Indented));
        }
    }
}
