using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace YTDDownloader
{
    public static class Info
    {
        public static string YTDLP { get; private set; } = Path.Combine(AppPaths.AppDataPath, "yt-dlp.exe");
        public static string FFmpegPath { get; private set; } = Path.Combine(AppPaths.AppDataPath, "ffmpeg.exe");

        // The yt-dlp update feed: a text "name|url|size".
        public static string YTDLPXML { get; private set; } = "https://app-homepage.example/yt-dlp.txt";

        // The address of ffmpeg.exe, downloaded at start when FFmpegPath is missing.
        public static string FFmpegURL { get; private set; } = "https://app-homepage.example/ffmpeg.exe";

        // Reads the optional info.json beside the program, which may set YTDLP, FFmpegPath, YTDLPXML and FFmpegURL.
        public static async Task LoadSettings()
        {
            var file = Path.Combine(AppContext.BaseDirectory, "info.json");
            if (!File.Exists(file))
                return;

            var json = JObject.Parse(await File.ReadAllTextAsync(file));
            YTDLP = json["YTDLP"]?.ToString() ?? YTDLP;
            FFmpegPath = json["FFmpegPath"]?.ToString() ?? FFmpegPath;
            YTDLPXML = json["YTDLPXML"]?.ToString() ?? YTDLPXML;
            FFmpegURL = json["FFmpegURL"]?.ToString() ?? FFmpegURL;
        }

        // Stand-in for the usage-statistics call: no statistics service is rebuilt, so it does nothing.
        public static void Track()
        {
        }
    }
}
