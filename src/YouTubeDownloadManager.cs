/*
 * Drives the yt-dlp executable to search for videos, read video or playlist metadata and download
 * media, reporting progress onto DownloadItem objects and setup progress through StatusChanged.
 * InitializeAsync must run first: it creates the app folders, fetches ffmpeg if it is absent, and
 * runs UpdateYTDL when yt-dlp is missing or fails a version check. Search and metadata calls go
 * through RunYtDlpAsync and parse one JSON object per output line into VideoInfo.
 * StartDownloadAsync builds arguments with PrepareDownloadCommand, has yt-dlp write to a
 * GUID-named temp file, feeds each output line to ParseDownloadProgress on the UI dispatcher, and
 * on exit copies the file into the downloads folder. Running processes are shared through
 * _activeDownloads, keyed by item Id, which start, pause and the exit handler all read or change.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace YTDDownloader
{
    public class YouTubeDownloadManager
    {
        /// <summary>
        /// Read from Info.YTDLP on every access, so a file replaced at that path by UpdateYTDL is
        /// used by the next call.
        /// </summary>
        private string _ytDlpPath => Info.YTDLP;

        /// <summary>
        /// Raised by OnStatusChanged only for ffmpeg and yt-dlp setup; per-download progress goes
        /// onto the DownloadItem instead.
        /// </summary>
        public event EventHandler<DownloadStatusEventArgs> StatusChanged;
        /// <summary>
        /// An entry exists from just before the process starts until its Exited handler runs;
        /// StartDownloadAsync ignores an Id that is already here, and PauseDownload acts only on
        /// Ids found here.
        /// </summary>
        private readonly Dictionary<string, Process> _activeDownloads = new Dictionary<string, Process>();

        public YouTubeDownloadManager()
        {
        }

        /// <summary>
        /// Copies nothing itself: it only calls DownloadFfmpegIfNeeded when the ffmpeg file is
        /// absent and swallows any exception, so initialization goes on without ffmpeg and
        /// PrepareDownloadCommand then leaves out --ffmpeg-location.
        /// </summary>
        private async Task CopyFfmpegFromResources()
        {
            try
            {
                if (!File.Exists(Info.FFmpegPath))
                {
                    await DownloadFfmpegIfNeeded();
                }

            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Repeats the existence check so a direct call also skips the download when ffmpeg is
        /// already present; failures are swallowed.
        /// </summary>
        private async Task DownloadFfmpegIfNeeded()
        {
            if (File.Exists(Info.FFmpegPath))
                return;
            try
            {
                OnStatusChanged("Downloading FFmpeg...", 0, true);
                // The download lands in a GUID-named temp file and is copied only after it
                // finishes, so a failed transfer never leaves a partial file at FFmpegPath.
                string tempFile = Path.Combine(AppPaths.TempPath, Guid.NewGuid().ToString());
                using (var webClient = new MyWebClient())
                {
                    await webClient.DownloadFileTaskAsync(new Uri(Info.FFmpegURL), tempFile);
                }
                File.Copy(tempFile, Info.FFmpegPath, true);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Order matters: folders first because the ffmpeg and yt-dlp downloads write into
        /// AppPaths.TempPath. UpdateYTDL swallows its own errors, so the second version check is
        /// the only place a failed setup surfaces, as an exception to the caller.
        /// </summary>
        public async Task InitializeAsync()
        {
            AppPaths.InitializeDirectories();

            await CopyFfmpegFromResources();

            // The version check runs only when the file exists, because the || short-circuits on a
            // missing file.
            if (!File.Exists(this._ytDlpPath) || !await IsYtDlpWorkingAsync())
            {
                await this.UpdateYTDL();
                // Verify initialization worked
                if (!await IsYtDlpWorkingAsync())
                {
                    throw new Exception("Failed to initialize yt-dlp. Please check your internet connection and try refreshing the app.");
                }
            }
        }

        /// <summary>
        /// Runs yt-dlp with --version and reports true only for exit code zero with non-blank
        /// stdout; any exception, such as a file that cannot start, gives false.
        /// </summary>
        private async Task<bool> IsYtDlpWorkingAsync()
        {
            try
            {
                if (!File.Exists(_ytDlpPath))
                    return false;
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = _ytDlpPath,
                        Arguments = "--version",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                process.Start();
                string output = await process.StandardOutput.ReadToEndAsync();
                // Stdout is read to its end before waiting, so the process cannot block on a full
                // output pipe; the wait is then capped at 5 seconds.
                await Task.Run(() => process.WaitForExit(5000));

                return process.ExitCode == 0 && !string.IsNullOrWhiteSpace(output);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a "container quality" string such as "mp4 1080p" to yt-dlp arguments and the
        /// expected file extension. A string with fewer than two words, or an unknown container,
        /// returns a response with no command or extension, which StartDownloadAsync rejects
        /// through IsValid.
        /// </summary>
        private CommandResponse PrepareDownloadCommand(string format, string url, DownloadItem item)
        {
            var response = new CommandResponse();

            // Split format into container/codec and quality
            var parts = format.Split(' ');
            // For example "mp4" alone splits into one part and returns the empty response.
            if (parts.Length < 2) return response;

            string outputFormat = parts[0].ToLower(); // mp4, webm, mkv, mp3, aac, wav, m4a, gif
            string quality = parts[1].ToLower(); // 2160p, 1440p, 1080p, 720p, 480p, 360p, best

            // Check if FFmpeg is available
            bool hasFFmpeg = File.Exists(Info.FFmpegPath);
            // Empty when ffmpeg is absent, so the option is simply left out of every command.
            string ffmpegPath = hasFFmpeg ? $"--ffmpeg-location \"{Info.FFmpegPath}\"" : "";

            // Flags shared by all commands: --newline puts each progress update on its own line
            // for the line-based readers in StartDownloadAsync, --no-playlist keeps a single item,
            // and the --ppa option passes -stats to ffmpeg during audio extraction so its time=
            // and size= lines reach ParseDownloadProgress.
            string commonOptions = " --verbose --no-mtime --progress --live-from-start --newline --no-playlist --concurrent-fragments 10 --fixup never"+
                " --extractor-args \"youtube:formats=missing_pot\" --ppa \"ExtractAudio+ffmpeg:-stats\" ";


            // Determine format type
            bool isVideoFormat = outputFormat == "mp4" || outputFormat == "mkv" || outputFormat == "webm";
            // Any other container, such as gif, matches neither flag, so Command and Extension
            // stay unset and the response is invalid.
            bool isAudioFormat = outputFormat == "mp3" || outputFormat == "aac" || outputFormat == "wav" || outputFormat == "m4a";

            if (isVideoFormat)
            {
                response.Extension = outputFormat;

                // "best" takes the best video plus m4a audio, falling back to the best single
                // file, merged into the chosen container.
                if (quality == "best")
                {
                    response.Command = $"-f \"bv+ba[ext=m4a]/b\" --merge-output-format {outputFormat} {commonOptions} {ffmpegPath}";
                }
                else
                {
                    // "1080p" becomes "1080" as a height ceiling: best video up to 1080 plus m4a
                    // audio, else the best combined file up to 1080, else worst video plus audio
                    // as a last resort.
                    string resolution = quality.Replace("p", "");
                    response.Command = $"-f \"bv*[height<={resolution}]+ba[ext=m4a]/b[height<={resolution}] / wv*+ba/w\" --merge-output-format {outputFormat} {commonOptions} {ffmpegPath}";
                }
            }
            else if (isAudioFormat)
            {
                response.Extension = outputFormat;

                if (quality == "best")
                {
                    // Best audio asks for a 320k bitrate.
                    response.Command = $"-x --audio-format {outputFormat} --audio-quality 320k {commonOptions} {ffmpegPath}";
                }
                else
                {
                    // Other qualities pass through as typed after lowercasing, e.g. "mp3 192k"
                    // gives --audio-quality 192k.
                    response.Command = $"-x --audio-format {outputFormat} --audio-quality {quality} {commonOptions} {ffmpegPath}";
                }
            }

            return response;
        }


        /// <summary>
        /// Uses yt-dlp's search prefix as a single quoted argument: query "cats" with maxResults 5
        /// becomes "ytsearch5:cats". With --flat-playlist and --dump-json, each result arrives as
        /// one JSON line.
        /// </summary>
        public async Task<List<VideoInfo>> SearchVideosAsync(string query, int maxResults)
        {
            string arguments = $"{QuoteArgument($"ytsearch{maxResults}:{query}")} --dump-json --flat-playlist";

            string output = await RunYtDlpAsync(arguments);
            // Splitting on both \r and \n with empty entries removed handles CRLF and LF output
            // alike.
            var lines = output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

            var results = new List<VideoInfo>();
            foreach (var line in lines)
            {
                try
                {
                    var json = JObject.Parse(line);
                    // The watch URL is built from the id rather than read from the JSON; the
                    // uploader name falls back to channel.
                    var videoInfo = new VideoInfo
                    {
                        Id = json["id"]?.ToString(),
                        Title = json["title"]?.ToString(),
                        Url = $"https://www.youtube.com/watch?v={json["id"]?.ToString()}",
                        Duration = FormatDuration(json["duration"]?.ToObject<double?>()),
                        Thumbnail = GetBestThumbnail(json["thumbnails"]) ?? json["thumbnail"]?.ToString(),
                        Channel = json["uploader"]?.ToString() ?? json["channel"]?.ToString(),
                        ViewCount = FormatViewCount(json["view_count"]?.ToObject<long?>()),
                        UploadDate = FormatUploadDate(json["upload_date"]?.ToString())
                    };

                    // Lines without id or title are dropped and malformed lines are skipped, so
                    // the list can be shorter than maxResults or empty.
                    if (!string.IsNullOrEmpty(videoInfo.Id) && !string.IsNullOrEmpty(videoInfo.Title))
                    {
                        results.Add(videoInfo);
                    }
                }
                catch
                {
                    // Skip invalid JSON lines
                }
            }

            return results;
        }

        /// <summary>
        /// "--" ends option parsing, so a URL starting with '-' is not read as an option. Zero
        /// output lines return an empty VideoInfo.
        /// </summary>
        public async Task<VideoInfo> GetVideoInfoAsync(string url)
        {
            string arguments = $" --dump-json --flat-playlist -- {QuoteArgument(url)}";

            string output = await RunYtDlpAsync(arguments);
            var lines = output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

            var result = new VideoInfo();

            // More than one line is treated as a playlist: the line typed "playlist" supplies its
            // title and every other line becomes an entry.
            if (lines.Length > 1)
            {
                result.IsPlaylist = true;
                foreach (var line in lines)
                {
                    try
                    {
                        var json = JObject.Parse(line);
                        if (json["_type"]?.ToString() == "playlist")
                        {
                            result.PlaylistTitle = json["title"]?.ToString();
                            continue;
                        }

                        // Entry URLs come from url, falling back to webpage_url; parse errors skip
                        // the line rather than fail the playlist.
                        var entry = new VideoInfo
                        {
                            Id = json["id"]?.ToString(),
                            Title = json["title"]?.ToString(),
                            Url = json["url"]?.ToString() ?? json["webpage_url"]?.ToString(),
                            Duration = FormatDuration(json["duration"]?.ToObject<double?>()),
                            Thumbnail = GetBestThumbnail(json["thumbnails"]) ?? json["thumbnail"]?.ToString()
                        };
                        result.Entries.Add(entry);
                    }
                    catch
                    {
                        // Skip invalid JSON lines
                    }
                }
            }
            else if (lines.Length == 1)
            {
                try
                {
                    var json = JObject.Parse(lines[0]);
                    result.Id = json["id"]?.ToString();
                    result.Title = json["title"]?.ToString();
                    // A single video keeps the URL the caller passed in.
                    result.Url = url;
                    result.Duration = FormatDuration(json["duration"]?.ToObject<double?>());
                    result.Thumbnail = GetBestThumbnail(json["thumbnails"]) ?? json["thumbnail"]?.ToString();
                    result.IsPlaylist = false;
                }
                catch
                {
                    // Unlike the playlist branch, a bad single line is an error for the caller.
                    throw new Exception("Failed to parse video information");
                }
            }

            return result;
        }

        /// <summary>
        /// Completes when the process exits, when cancellation kills it, or when the final copy
        /// fails; the bool in tcs is not returned. An invalid format marks the item Failed and
        /// throws before any process is created.
        /// </summary>
        public async Task StartDownloadAsync(DownloadItem item)
        {
            // A second start for an Id already running is ignored.
            if (_activeDownloads.ContainsKey(item.Id)) return;

            item.Status = DownloadStatus.Downloading;
            item.Progress = 0;
            // A fresh token source per start means a resume after a pause is not cancelled at once
            // by the already-cancelled old source.
            item.CancellationTokenSource = new System.Threading.CancellationTokenSource();

            var format = item.SelectedFormat;
            var url = item.Url;

            // Prepare download command
            var commandResponse = PrepareDownloadCommand(format, url, item);
            if (!commandResponse.IsValid)
            {
                item.Status = DownloadStatus.Failed;
                throw new Exception($"Invalid format configuration: {format}");
            }

            // Create temporary file path for download
            var tempId = Guid.NewGuid().ToString();

            // Quemar el nombre del archivo siempre
            var safeTitle = SafeFileName(SanitizeFileName(item.Title));

            // Use a simple temp filename for yt-dlp to avoid path/template issues
            string targetFilepath = Path.Combine(AppPaths.TempPath, tempId + "." + commandResponse.Extension);


            // yt-dlp fills %(ext)s itself; the exit handler looks for the same GUID name with the
            // extension from PrepareDownloadCommand, and a different extension means the download
            // is marked Failed.
            string tempTargetfilePath = Path.Combine(AppPaths.TempPath, tempId + ".%(ext)s");

            // Both the template and the URL go through QuoteArgument, and the URL follows "--" so
            // it cannot be read as an option.
            var command = $"{commandResponse.Command} -o {QuoteArgument(tempTargetfilePath)} -- {QuoteArgument(url)}";

            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _ytDlpPath,
                    Arguments = command,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            // Registered before Start so PauseDownload can find the process as soon as it runs.
            _activeDownloads[item.Id] = process;

            var tcs = new TaskCompletionSource<bool>();

            // Progress can appear on either stream, so stdout and stderr feed the same parser.
            process.OutputDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    ParseDownloadProgress(item, e.Data);
                }
            };

            process.ErrorDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    ParseDownloadProgress(item, e.Data);
                }
            };

            // Without this the Exited event is not raised.
            process.EnableRaisingEvents = true;
            process.Exited += (sender, e) =>
            {
                // Removed first so a later resume can register the same Id again.
                _activeDownloads.Remove(item.Id);

                // Item updates run on the UI dispatcher, as in ParseDownloadProgress.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (process.ExitCode == 0)
                    {
                        item.Status = DownloadStatus.Completed;
                        item.Progress = 100;

                        // A zero exit with no file at the expected temp path is treated as a
                        // failure.
                        if (File.Exists(targetFilepath))
                        {
                            var outputPath = Path.Combine(AppPaths.DownloadsPath, safeTitle + "." + commandResponse.Extension);


                            // GetNextFileName appends (1), (2) and so on until the name is free,
                            // so an existing download is not overwritten.
                            outputPath = GetNextFileName(outputPath);
                            try
                            {
                                File.Copy(targetFilepath, outputPath, true);
                            }
                            catch
                            {
                                // On a copy failure the temp file is left in place and the item
                                // becomes Failed.
                                item.Status = DownloadStatus.Failed;
                                tcs.TrySetResult(false);
                                return;
                            }
                            item.OutputPath = outputPath;
                            // A failed delete is ignored and the file stays in the temp folder.
                            try { File.Delete(targetFilepath); } catch (Exception ex) { }
                        }
                        else
                        {
                            // The later TrySetResult(true) is then a no-op, because the first
                            // result set on tcs wins.
                            item.Status = DownloadStatus.Failed;
                            tcs.TrySetResult(false);
                        }

                        tcs.TrySetResult(true);
                    }
                    else if (!item.CancellationTokenSource.Token.IsCancellationRequested)
                    {
                        // A non-zero exit without cancellation is a failure; after a cancellation
                        // the status set by PauseDownload is kept.
                        item.Status = DownloadStatus.Failed;
                        tcs.TrySetResult(false);
                    }
                    else
                    {
                        // Handle cancellation case
                        tcs.TrySetResult(false);
                    }
                });
            };

            // The asynchronous line readers can only begin after Start.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Monitor for cancellation
            _ = Task.Run(async () =>
            {
                try
                {
                    // An infinite delay that ends only when the token is cancelled, throwing
                    // OperationCanceledException into the handler below.
                    await Task.Delay(System.Threading.Timeout.Infinite, item.CancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            // Killing raises Exited, which sees the cancelled token and does not
                            // mark the item Failed.
                            process.Kill();
                        }
                        // Completes the awaited task straight away so the caller returns without
                        // waiting for the exit handler.
                        tcs.TrySetResult(false);
                    }
                    catch
                    {
                        // Ignore kill exceptions
                    }
                }
            });

            await tcs.Task;
        }

        /// <summary>
        /// Cancelling the token makes the monitor in StartDownloadAsync kill the process; the
        /// status shows Paused at once.
        /// </summary>
        public void PauseDownload(DownloadItem item)
        {
            if (_activeDownloads.TryGetValue(item.Id, out var process))
            {
                item.CancellationTokenSource?.Cancel();
                item.Status = DownloadStatus.Paused;
            }
        }

        /// <summary>
        /// Only a Paused item restarts; StartDownloadAsync picks a new GUID, so the download begins
        /// again in a new temp file.
        /// </summary>
        public async void ResumeDownload(DownloadItem item)
        {
            if (item.Status == DownloadStatus.Paused)
            {
                await StartDownloadAsync(item);
            }
        }

        /// <summary>
        /// Replace invalid chars with an underscore
        /// </summary>
        public static string SafeFileName(string fileName)
        {
            // The regex has two alternatives, each replaced by one underscore: trailing dots (with
            // any invalid characters before them) at the end, and runs of invalid characters
            // anywhere. For example "clip." becomes "clip_".
            fileName = CleanString(fileName).Truncate(100);
            string regexSearch = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            string regex = $"([{regexSearch}]*\\.+$)|([{regexSearch}]+)";
            return Regex.Replace(fileName, regex, "_");
        }

        public static string CleanString(string dirtyString)
        {
            // Built from a string, so the set holds each listed character once; hyphen and
            // underscore are removed too, e.g. "A-B_C (1)" becomes "AB C 1", while spaces stay.
            HashSet<char> removeChars = new HashSet<char>("?&^$#@!()+-,:;<>''-_*");
            StringBuilder result = new StringBuilder(dirtyString.Length);
            foreach (char c in dirtyString)
                if (!removeChars.Contains(c)) // prevent dirty chars
                    result.Append(c);

            return result.ToString();
        }

        /// <summary>
        /// For "song.mp3" that exists, the first pass gives "song(1).mp3", the next "song(2).mp3",
        /// and the loop stops at the first name not on disk.
        /// </summary>
        public static string GetNextFileName(string fileName)
        {
            var ext = Path.GetExtension(fileName);
            var ind = 0;
            while (File.Exists(fileName))
            {
                if (ind == 0)
                    fileName = fileName.Replace(ext, "(" + ++ind + ")" + ext);
                else
                    fileName = fileName.Replace("(" + ind + ")" + ext, "(" + ++ind + ")" + ext);
            }
            return fileName;
        }

        /// <summary>
        /// Requires the application's main window to be a MainWindow. UpdateYTDL catches its own
        /// exceptions, so the overlay is hidden after any outcome of the update.
        /// </summary>
        public async Task UpdateYtDlpAsync()
        {
            ((MainWindow)Application.Current.MainWindow).ShowLoadingOverlay("Loading app", "Preparing files...");
            await UpdateYTDL();
            ((MainWindow)Application.Current.MainWindow).HideLoadingOverlay();
        }

        /// <summary>
        /// Quotes one argument for Windows command-line parsing: backslashes are doubled only
        /// before a quote or the closing quote. Input a\"b gives "a\\\"b" (three backslashes, then
        /// the quote); C:\dir\ gives "C:\dir\\" so the final backslash cannot escape the closing
        /// quote; null gives "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value ?? "")
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                // A run of backslashes before a quote becomes 2n+1 so the quote stays literal;
                // before any other character it is copied unchanged.
                quoted.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                quoted.Append(ch);
            }
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Runs yt-dlp in the temp folder and returns all stdout. A non-zero exit throws with the
        /// stderr text, and every exception is rewrapped with an "Error running yt-dlp" message;
        /// the finally block kills a process still running.
        /// </summary>
        private async Task<string> RunYtDlpAsync(string arguments)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _ytDlpPath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = AppPaths.TempPath
                }
            };

            var output = new System.Text.StringBuilder();
            var error = new System.Text.StringBuilder();

            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                    output.AppendLine(e.Data);
            };

            process.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                    error.AppendLine(e.Data);
            };

            try
            {
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // After the timed wait succeeds, the parameterless WaitForExit also waits for the
                // redirected output handlers to finish. On a timeout ExitCode throws for the
                // running process, which the catch rewraps and the finally kills.
                await Task.Run(() => { if (process.WaitForExit(60000)) process.WaitForExit(); }); // 60 second timeout, then the rest of the output

                if (process.ExitCode != 0)
                {
                    string errorText = error.ToString();
                    // These markers in stderr get a message pointing the user to Update App
                    // instead of the generic one.
                    if (errorText.Contains("PYI-23000") || errorText.Contains("PKG archive"))
                    {
                        throw new Exception($"Downloader is corrupted. Please try clicking Update App. Error: {errorText}");
                    }
                    throw new Exception($"Downloader failed with exit code {process.ExitCode}: {errorText}");
                }

                return output.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception($"Error running yt-dlp: {ex.Message}");
            }
            finally
            {
                if (!process.HasExited)
                {
                    try { process.Kill(); } catch { }
                }
            }
        }

        /// <summary>
        /// Runs for each output line, on the UI thread via Invoke. Every pattern is tested on the
        /// same line, so a later match overwrites values set by an earlier one; the completion
        /// checks at the end win.
        /// </summary>
        private void ParseDownloadProgress(DownloadItem item, string line)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Duration:00:03:45.90
                // Converting:time=00:01:23.45 size= 123456kB time=00:01:23.45 bitrate=1234.5kbits/s speed=2.5x
                var durationRegex = @"Duration:\s(\d{2}:\d{2}:\d{2}\.\d{2})";
                var durationMatch = Regex.Match(line, durationRegex);
                // ffmpeg's Duration header is stored as whole seconds; time= lines can only yield
                // progress once it is above zero.
                if (durationMatch.Success && TimeSpan.TryParse(durationMatch.Groups[1].Value, out var duration))
                {
                    item.DurationSeconds = (int)duration.TotalSeconds;
                    item.Duration = TimeSpan.FromSeconds(item.DurationSeconds).ToString("hh\\:mm\\:ss");
                }
                var timeRegex = @"time=(\d{2}:\d{2}:\d{2}\.\d{2})";
                var timeMatch = Regex.Match(line, timeRegex);
                if (timeMatch.Success && item.DurationSeconds > 0 && TimeSpan.TryParse(timeMatch.Groups[1].Value, out var time))
                {
                    var currentTime = time.TotalSeconds;
                    // With duration 03:45 (225 s) and time=00:01:23.45, progress is 83.45 / 225 *
                    // 100, about 37.1, clamped to 0–100.
                    var conversionProgress = (currentTime / item.DurationSeconds) * 100;
                    item.Progress = Math.Min(100, Math.Max(0, conversionProgress));
                    item.Status = DownloadStatus.Converting;
                }

                // Nuevo patrón para tamaño en conversión
                var sizeRegex = @"size=\s*(\d+)kB";
                var sizeMatch = Regex.Match(line, sizeRegex);
                if (sizeMatch.Success)
                {
                    var sizeKB = sizeMatch.Groups[1].Value;
                    // Kept as the raw kB number; a later download line with size details
                    // overwrites it.
                    item.FileSize = sizeKB + "kB";
                }
                // Any line mentioning extractaudio, in any case, marks the item as converting.
                if (line.Trim().ToLower().Contains("extractaudio"))
                {
                    item.Status = DownloadStatus.Converting; 
                }

                // Regular expression to extract download progress
                // Example: [download]  45.2% of 123.45MiB at 2.34MiB/s ETA 00:32
                // Example with variable spaces: [download]   11.2% of   12.35MiB at    2.34MiB/s ETA 00:32
                var progressRegex = @"\[download\]\s+(\d+\.?\d*)%";
                var match = Regex.Match(line, progressRegex);

                // "[download]  45.2% of 123.45MiB" yields 45.2 and sets the status back to
                // Downloading.
                if (match.Success && double.TryParse(match.Groups[1].Value, out double progress))
                {
                    item.Progress = Math.Min(100, Math.Max(0, progress));
                    item.Status = DownloadStatus.Downloading;
                }

                // Extract file size and speed
                var detailsRegex = @"of (.*?) at (.*?) ETA (.*)";
                var detailsMatch = Regex.Match(line, detailsRegex);

                // The same example line gives FileSize "123.45MiB", Speed "2.34MiB/s" and ETA
                // "00:32"; the pattern is not tied to [download] lines.
                if (detailsMatch.Success)
                {
                    item.FileSize = detailsMatch.Groups[1].Value.Trim();
                    item.Speed = detailsMatch.Groups[2].Value.Trim();
                    item.ETA = detailsMatch.Groups[3].Value.Trim();
                }

                // Extract output file name
                var outputRegex = @"\[download\] Destination: (.+)";
                var outputMatch = Regex.Match(line, outputRegex);
                if (outputMatch.Success)
                {
                    // This is the temp file; a successful exit later replaces OutputPath with the
                    // final path.
                    item.OutputPath = outputMatch.Groups[1].Value.Trim();
                }

                // Check completion
                var completeRegex = @"\[download\] (.+) has already been downloaded";
                var completeMatch = Regex.Match(line, completeRegex);
                if (completeMatch.Success)
                {
                    item.OutputPath = completeMatch.Groups[1].Value.Trim();
                    item.Status = DownloadStatus.Completed;
                    item.Progress = 100;
                }

                // Check if download completed successfully
                if (line.Contains("[download] 100%") || line.Contains("has already been downloaded") || line.Contains("Download completed"))
                {
                    item.Progress = 100;
                    // An item already Converting stays so at 100 percent; the exit handler sets
                    // Completed.
                    if (item.Status != DownloadStatus.Converting)
                    {
                        item.Status = DownloadStatus.Completed;
                    }
                }


            });
        }

        /// <summary>
        /// Picks the tallest thumbnail with height 360 or more: heights 90, 480 and 720 give the
        /// 720 URL. If none qualifies the last entry's URL is used; an empty array or any error
        /// gives null.
        /// </summary>
        private string GetBestThumbnail(JToken thumbnails)
        {
            if (thumbnails == null) return null;

            try
            {
                // Get all thumbnail variants
                var thumbnailArray = thumbnails.ToArray();
                if (thumbnailArray.Length == 0) return null;

                // Prefer highest quality thumbnail (usually has higher resolution)
                var bestThumbnail = thumbnailArray
                    .Where(t => t["height"]?.ToObject<int?>() >= 360) // HD quality or better
                    .OrderByDescending(t => t["height"]?.ToObject<int?>() ?? 0)
                    .FirstOrDefault();

                if (bestThumbnail != null)
                {
                    return bestThumbnail["url"]?.ToString();
                }

                // Fallback to the last thumbnail (usually highest quality)
                return thumbnailArray.LastOrDefault()?["url"]?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 1,234,567 gives "1.2M views", 1,500 gives "1.5K views", 999 gives "999 views"; null,
        /// zero or negative give "Unknown views".
        /// </summary>
        private string FormatViewCount(long? viewCount)
        {
            if (!viewCount.HasValue || viewCount.Value <= 0)
                return "Unknown views";

            if (viewCount.Value >= 1_000_000)
                return $"{viewCount.Value / 1_000_000.0:F1}M views";

            if (viewCount.Value >= 1_000)
                return $"{viewCount.Value / 1_000.0:F1}K views";

            return $"{viewCount.Value} views";
        }

        /// <summary>
        /// Expects yyyyMMdd and buckets by integer division: 3 days ago gives "3 days ago", 45 days
        /// gives "1 months ago", 800 days gives "2 years ago". A date in the future gives "Today";
        /// invalid parts make the DateTime constructor throw, caught as "Unknown date".
        /// </summary>
        private string FormatUploadDate(string uploadDate)
        {
            if (string.IsNullOrEmpty(uploadDate) || uploadDate.Length != 8)
                return "Unknown date";

            try
            {
                var year = uploadDate.Substring(0, 4);
                var month = uploadDate.Substring(4, 2);
                var day = uploadDate.Substring(6, 2);

                var date = new DateTime(int.Parse(year), int.Parse(month), int.Parse(day));
                var timeAgo = DateTime.Now - date;

                // Format as "X days ago", "X months ago", etc.
                if (timeAgo.TotalDays < 1)
                    return "Today";
                if (timeAgo.TotalDays < 7)
                    return $"{(int)timeAgo.TotalDays} days ago";
                if (timeAgo.TotalDays < 30)
                    return $"{(int)(timeAgo.TotalDays / 7)} weeks ago";
                if (timeAgo.TotalDays < 365)
                    return $"{(int)(timeAgo.TotalDays / 30)} months ago";

                return $"{(int)(timeAgo.TotalDays / 365)} years ago";
            }
            catch
            {
                return "Unknown date";
            }
        }

        /// <summary>
        /// 225 seconds gives "3:45" and 3725 gives "1:02:05"; null, zero or negative give
        /// "Unknown".
        /// </summary>
        private string FormatDuration(double? seconds)
        {
            if (!seconds.HasValue || seconds.Value <= 0)
                return "Unknown";

            var timeSpan = TimeSpan.FromSeconds(seconds.Value);

            if (timeSpan.TotalHours >= 1)
                return timeSpan.ToString(@"h\:mm\:ss");
            else
                return timeSpan.ToString(@"m\:ss");
        }

        private string SanitizeFileName(string fileName)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            // Invalid characters are dropped outright, whereas SafeFileName replaces them with an
            // underscore.
            return new string(fileName.Where(c => !invalidChars.Contains(c)).ToArray());
        }

        private void OnStatusChanged(string message, double progress, bool isBusy)
        {
            StatusChanged?.Invoke(this, new DownloadStatusEventArgs
            {
                Message = message,
                Progress = progress,
                IsBusy = isBusy
            });
        }

        /// <summary>
        /// Reads a text from Info.YTDLPXML that must split on '|' into exactly three parts: the
        /// second is the download URL and the third the expected byte length. The local file is
        /// downloaded only when its length differs, and replaced only when the new file has exactly
        /// that length. Any error, including a non-numeric length, is swallowed, so callers must
        /// check the result themselves.
        /// </summary>
        private async Task UpdateYTDL()
        {
            try
            {
                OnStatusChanged($"Loading app...", 0, true);
                string output = "";


                using (MyWebClient client = new MyWebClient())
                {
                    output = client.DownloadString(new Uri(Info.YTDLPXML));
                }

                if (string.IsNullOrEmpty(output))
                    return;
                string[] parts = output.Split('|');
                if (parts.Length != 3)
                    return;



                // A missing file leaves the current length at 0, so any positive expected length
                // triggers a download.
                long currentLength = 0;
                long expectedLength = 0;

                // Calcular tamanho do arquivo atual


                try
                {
                    if (File.Exists(Info.YTDLP))
                    {
                        var fileInfo = new FileInfo(Info.YTDLP);
                        currentLength = fileInfo.Length;
                    }
                }
                catch (Exception) { }

                // Tamanho esperado do novo arquivo
                expectedLength = Convert.ToInt64(parts[2]);

                // Se tamanhos são diferentes, precisa atualizar
                if (currentLength != expectedLength)
                {
                    // Create temporary file path for download
                    string tempFileName = Path.GetTempFileName();
                    // Only the generated name is reused, placed under AppPaths.TempPath.
                    string tempFile = Path.Combine(AppPaths.TempPath, Path.GetFileName(tempFileName));

                    using (var webClient = new MyWebClient())
                    {
                        webClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;
                        webClient.DownloadProgressChanged += ProgressChanged;
                        await webClient.DownloadFileTaskAsync(new Uri(parts[1]), tempFile);
                    }

                    // The downloaded length is compared as text with the third part, so
                    // replacement needs an exact digit-for-digit match.
                    if (File.Exists(tempFile) && new FileInfo(tempFile).Length.ToString() == parts[2])
                    {
                        File.Copy(tempFile, Info.YTDLP, true);
                    }
                }


            }
            catch
            {
            }
        }

        /// <summary>
        /// Forwards the download percentage to StatusChanged on the UI thread, keeping the busy
        /// flag set.
        /// </summary>
        private async void ProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                OnStatusChanged($"Loading app...", e.ProgressPercentage, true);
            });
        }

        /// <summary>
        /// When the yt-dlp file download finishes, it reports "Ready" with the busy flag cleared.
        /// </summary>
        private void WebClient_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                OnStatusChanged($"Ready", 0, false);
            });
        }
    }
}
