using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace JALNETIX
{
    /// <summary>
    /// HLS streams are assembled by the FFmpeg build that the setup installs beside MELVOLIN.exe.
    /// </summary>
    public partial class DownloadManager
    {
        /// <summary>
        /// ffprobe reads the duration, then ffmpeg copies the streams into FilePath. Its -progress
        /// lines give the size written and the time done. Every run starts the playlist from the
        /// beginning.
        /// </summary>
        Task AssembleHlsAsync(DownloadItem item, CancellationToken token) => Task.Run(() =>
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string headers = (string.IsNullOrEmpty(item.Referrer) ? "" : " -referer " + Quote(item.Referrer)) + (string.IsNullOrEmpty(item.UserAgent) ? "" : " -user_agent " + Quote(item.UserAgent));
            item.Total = -1;
            item.Received = 0;
            item.ProgressFraction = 0;
            item.StreamStatus = "Reading the HLS playlist";
            string probe = RunFfmpeg(Path.Combine(folder, "ffprobe.exe"), "-v error -show_entries format=duration -of csv=p=0" + headers + " " + Quote(item.Url), token, null);
            // A live stream has no duration ("N/A"), and its progress stays unknown.
            double.TryParse(probe.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double duration);
            item.StreamDurationSeconds = duration;
            var clock = Stopwatch.StartNew();
            long mark = 0;
            RunFfmpeg(Path.Combine(folder, "ffmpeg.exe"), "-y -hide_banner -nostats -loglevel error -progress pipe:1" + headers + " -i " + Quote(item.Url) + " -c copy " + Quote(item.FilePath), token, line =>
            {
                var pair = line.Split(new[] { '=' }, 2);
                if (pair.Length < 2) return;
                if (pair[0] == "total_size" && long.TryParse(pair[1], out long size))
                {
                    item.Received = size;
                    if (clock.ElapsedMilliseconds >= 500) { item.Speed = (size - mark) * 1000 / clock.ElapsedMilliseconds; mark = size; clock.Restart(); }
                }
                else if (pair[0] == "out_time_us" && long.TryParse(pair[1], out long microseconds))
                {
                    var done = TimeSpan.FromTicks(Math.Max(0, microseconds) * 10);
                    if (duration > 0) item.ProgressFraction = Math.Min(1, done.TotalSeconds / duration);
                    item.StreamStatus = "Assembling HLS video: " + done.ToString(@"h\:mm\:ss") + (duration > 0 ? " of " + TimeSpan.FromSeconds(duration).ToString(@"h\:mm\:ss") : "");
                }
            });
            item.Total = item.Received = new FileInfo(item.FilePath).Length;
            item.ProgressFraction = 1;
        });

        /// <summary>
        /// Runs ffmpeg or ffprobe, handing each output line to progress, and returns the output.
        /// Cancellation kills the process. A failure throws with the tool's last error line.
        /// </summary>
        static string RunFfmpeg(string program, string arguments, CancellationToken token, Action<string> progress)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            // The process may end by itself just before the kill.
            using (token.Register(() => { try { process.Kill(); } catch (Exception ended) when (ended is InvalidOperationException || ended is System.ComponentModel.Win32Exception) { } }))
            {
                string lastError = null;
                process.ErrorDataReceived += (sender, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lastError = e.Data.Trim(); };
                process.BeginErrorReadLine();
                var output = new System.Text.StringBuilder();
                for (string line; (line = process.StandardOutput.ReadLine()) != null;)
                {
                    output.AppendLine(line);
                    progress?.Invoke(line);
                }
                process.WaitForExit();
                token.ThrowIfCancellationRequested();
                if (process.ExitCode != 0) throw new IOException(lastError ?? Path.GetFileName(program) + " stopped with exit code " + process.ExitCode + ".");
                return output.ToString();
            }
        }

        static string Quote(string argument) => "\"" + argument.Replace("\"", "\\\"") + "\"";
    }
}
