// Stand-in for yt-dlp and YouTube together, for running YTD Downloader where neither can be reached.
// It answers the calls that YouTubeDownloadManager makes (--version, search, info, download) from a
// library folder named by YTDLP_STUB_LIBRARY: library.json lists the videos and playlists, and each
// video's "file" is the media file that a download copies.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Web;

namespace YtDlpStub
{
    public static class Program
    {
        private static string _library;
        private static JsonObject _catalog;

        public static int Main(string[] args)
        {
            if (args.Contains("--version"))
            {
                // Prints a fixed version string, and is checked before the library is read, so it
                // works without YTDLP_STUB_LIBRARY; yt-dlp prints its own release.
                Console.WriteLine("2025.01.01-stub");
                return 0;
            }

            try
            {
                _library = Environment.GetEnvironmentVariable("YTDLP_STUB_LIBRARY")
                    ?? throw new InvalidOperationException("YTDLP_STUB_LIBRARY is not set");
                _catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(_library, "library.json"))).AsObject();

                var search = args.FirstOrDefault(a => a.StartsWith("ytsearch"));
                if (search != null)
                    return Search(search);

                int dash = Array.IndexOf(args, "--");
                if (dash < 0 || dash + 1 >= args.Length)
                    throw new InvalidOperationException("no URL given");
                string url = args[dash + 1];

                if (args.Contains("--dump-json"))
                    return DumpInfo(url);
                return Download(args, url);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"ERROR: {ex.Message}");
                return 1;
            }
        }

        private static IEnumerable<JsonObject> Videos => _catalog["videos"]?.AsArray().Select(v => v.AsObject()) ?? [];

        private static JsonObject Video(string id) =>
            Videos.FirstOrDefault(v => (string)v["id"] == id)
            ?? throw new InvalidOperationException($"[youtube] {id}: Video unavailable");

        // "ytsearchN:QUERY": the videos whose title holds every word of the query, at most N.
        private static int Search(string search)
        {
            int colon = search.IndexOf(':');
            int max = int.Parse(search.Substring("ytsearch".Length, colon - "ytsearch".Length));
            var words = search.Substring(colon + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Matches the query words only against catalog titles, in catalog order; yt-dlp runs a
            // YouTube search instead.
            foreach (var video in Videos
                .Where(v => words.All(w => ((string)v["title"]).Contains(w, StringComparison.OrdinalIgnoreCase)))
                .Take(max))
            {
                Console.WriteLine(VideoJson(video).ToJsonString());
            }
            return 0;
        }

        private static int DumpInfo(string url)
        {
            var (kind, id) = ParseUrl(url);
            if (kind == "video")
            {
                Console.WriteLine(VideoJson(Video(id)).ToJsonString());
                return 0;
            }

            var playlist = _catalog["playlists"]?.AsArray().FirstOrDefault(p => (string)p["id"] == id)
                ?? throw new InvalidOperationException($"[youtube:tab] {id}: The playlist does not exist");
            Console.WriteLine(new JsonObject { ["_type"] = "playlist", ["id"] = id, ["title"] = (string)playlist["title"] }.ToJsonString());
            foreach (var entryId in playlist["entries"].AsArray().Select(e => (string)e))
            {
                var entry = VideoJson(Video(entryId));
                entry["url"] = $"https://www.youtube.com/watch?v={entryId}";
                Console.WriteLine(entry.ToJsonString());
            }
            return 0;
        }

        private static int Download(string[] args, string url)
        {
            var (kind, id) = ParseUrl(url);
            if (kind != "video")
                throw new InvalidOperationException($"{url}: not a video URL");
            var video = Video(id);

            string ext = ValueAfter(args, "--merge-output-format") ?? ValueAfter(args, "--audio-format")
                ?? Path.GetExtension((string)video["file"]).TrimStart('.');
            string template = ValueAfter(args, "-o") ?? throw new InvalidOperationException("no output template given");
            // Only %(ext)s is filled in; yt-dlp fills every %(field)s of the template.
            string destination = template.Replace("%(ext)s", ext);

            Console.WriteLine($"[download] Destination: {destination}");

            // The library file is copied byte for byte under the requested extension, with none of
            // the merging or conversion that yt-dlp does through ffmpeg.
            using var source = File.OpenRead(Path.Combine(_library, (string)video["file"]));
            using var target = File.Create(destination);
            long total = source.Length, copied = 0;
            var buffer = new byte[Math.Max(1, total / 4 + 1)];
            var clock = Stopwatch.StartNew();
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                target.Write(buffer, 0, read);
                copied += read;
                double speed = copied / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
                var eta = TimeSpan.FromSeconds((total - copied) / speed);
                Console.WriteLine($"[download] {100.0 * copied / Math.Max(total, 1),5:F1}% of {Size(total)} at {Size((long)speed)}/s ETA {eta:mm\\:ss}");
            }
            return 0;
        }

        private static JsonObject VideoJson(JsonObject video) => new JsonObject
        {
            ["id"] = (string)video["id"],
            ["title"] = (string)video["title"],
            ["uploader"] = (string)video["uploader"],
            ["duration"] = video["duration"]?.DeepClone(),
            ["view_count"] = video["view_count"]?.DeepClone(),
            ["upload_date"] = (string)video["upload_date"],
            ["thumbnails"] = video["thumbnails"]?.DeepClone()
        };

        private static (string kind, string id) ParseUrl(string url)
        {
            // Only youtube.com /watch?v= and /playlist?list= addresses are recognised here; yt-dlp
            // also takes youtu.be links and other sites.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.EndsWith("youtube.com"))
            {
                var query = HttpUtility.ParseQueryString(uri.Query);
                if (uri.AbsolutePath == "/watch" && query["v"] != null)
                    return ("video", query["v"]);
                if (uri.AbsolutePath == "/playlist" && query["list"] != null)
                    return ("playlist", query["list"]);
            }
            throw new InvalidOperationException($"Unsupported URL: {url}");
        }

        private static string ValueAfter(string[] args, string option)
        {
            int i = Array.IndexOf(args, option);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        private static string Size(long bytes) =>
            bytes >= 1 << 20 ? $"{bytes / 1048576.0:F2}MiB" : $"{bytes / 1024.0:F2}KiB";
    }
}
