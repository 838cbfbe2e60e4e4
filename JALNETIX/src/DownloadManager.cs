using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using JALNETIX.Browser;

namespace JALNETIX
{
    /// <summary>
    /// Owns the library and the running transfers. Form1 calls it on the UI thread; each transfer
    /// runs on the thread pool and writes only the fields of its own item.
    /// </summary>
    public partial class DownloadManager
    {
        static readonly HttpClient client = new HttpClient();
        readonly string libraryPath;
        readonly Dictionary<DownloadItem, (CancellationTokenSource stop, Task task)> running = new Dictionary<DownloadItem, (CancellationTokenSource, Task)>();
        // A saved list that can't be read is left on disk as it is, rather than overwritten.
        readonly bool loaded = true;
        readonly object saving = new object();

        public DownloadLibrary Library { get; }
        public string StorageError { get; private set; }
        public int ActiveCount { get { lock (running) return running.Count; } }

        /// <summary>
        /// The list lives outside the install root, in the user's local application data, so
        /// uninstall keeps the history.
        /// </summary>
        public DownloadManager(string path = null)
        {
            libraryPath = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELVOLIN", "downloads.json");
            try
            {
                if (File.Exists(libraryPath)) Library = new JavaScriptSerializer().Deserialize<DownloadLibrary>(File.ReadAllText(libraryPath, Encoding.UTF8));
            }
            catch (Exception failure)
            {
                loaded = false;
                StorageError = "The saved download list could not be read, so it is kept as it is and this session is not saved: " + failure.Message;
            }
            Library = Library ?? new DownloadLibrary();
            // The sidebar list only offers 1 to 8.
            Library.ParallelDownloads = Math.Max(1, Math.Min(8, Library.ParallelDownloads));
            // Transfers cut off by a crash come back Paused, like those stopped on closing.
            foreach (var item in Library.Items.Where(i => i.State == DownloadState.Downloading || i.State == DownloadState.Checking)) item.State = DownloadState.Paused;
        }

        public static bool TryUrl(string text, out Uri uri)
        {
            uri = null;
            return Protocol.HttpUrl(text) && Uri.TryCreate(text, UriKind.Absolute, out uri);
        }

        /// <summary>
        /// Queues a download, or leaves it Paused when start is false. Its file never replaces
        /// another file, nor the file of another item in the list.
        /// </summary>
        public DownloadItem Add(string url, string folder, string fileName, bool start, string referrer, string userAgent, bool isHls, string expectedSha256, bool riskApproved)
        {
            Directory.CreateDirectory(folder);
            // FFmpeg assembles a stream into one MP4 file.
            if (isHls) fileName = Path.ChangeExtension(fileName, ".mp4");
            var path = Path.Combine(folder, fileName);
            for (int copy = 1; File.Exists(path) || Library.Items.Any(i => string.Equals(i.FilePath, path, StringComparison.OrdinalIgnoreCase)); copy++)
                path = Path.Combine(folder, Path.GetFileNameWithoutExtension(fileName) + " (" + copy + ")" + Path.GetExtension(fileName));
            var item = new DownloadItem
            {
                Url = url, FileName = Path.GetFileName(path), FilePath = path, State = start ? DownloadState.Queued : DownloadState.Paused,
                Referrer = referrer, UserAgent = userAgent, IsHls = isHls, RiskApproved = riskApproved,
                ExpectedSha256 = string.IsNullOrWhiteSpace(expectedSha256) ? null : expectedSha256.Trim().ToLowerInvariant()
            };
            Library.Items.Add(item);
            Save();
            return item;
        }

        /// <summary>
        /// Starts queued items up to ParallelDownloads. An item whose last transfer is still
        /// winding down after a pause waits for a later pump.
        /// </summary>
        public void Pump()
        {
            lock (running)
            {
                foreach (var item in Library.Items.Where(i => i.State == DownloadState.Queued && !running.ContainsKey(i)).Take(Library.ParallelDownloads - running.Count).ToList())
                {
                    var stop = new CancellationTokenSource();
                    item.State = DownloadState.Downloading;
                    running[item] = (stop, Task.Run(() => RunAsync(item, stop.Token)));
                }
            }
        }

        public void Pause(DownloadItem item)
        {
            if (item.State != DownloadState.Queued && item.State != DownloadState.Downloading) return;
            item.State = DownloadState.Paused;
            Cancel(item);
        }

        public void Resume(DownloadItem item)
        {
            if (item.State != DownloadState.Paused && item.State != DownloadState.Failed) return;
            item.Error = null;
            item.State = DownloadState.Queued;
        }

        /// <summary>
        /// Takes the item off the list. Its file stays where it is.
        /// </summary>
        public void Remove(DownloadItem item)
        {
            Cancel(item);
            Library.Items.Remove(item);
        }

        void Cancel(DownloadItem item)
        {
            lock (running) if (running.TryGetValue(item, out var transfer)) transfer.stop.Cancel();
        }

        /// <summary>
        /// Stops the transfers, leaves them Paused and saves. Checks that have begun run to their
        /// end.
        /// </summary>
        public async Task StopAsync()
        {
            Task[] tasks;
            lock (running)
            {
                foreach (var pair in running)
                {
                    if (pair.Key.State == DownloadState.Downloading) pair.Key.State = DownloadState.Paused;
                    pair.Value.stop.Cancel();
                }
                tasks = running.Values.Select(t => t.task).ToArray();
            }
            await Task.WhenAll(tasks);
            Save();
        }

        public Task RecheckSecurityAsync(DownloadItem item) => Task.Run(() => FileSecurity.Check(item));

        public void Save()
        {
            if (!loaded) return;
            lock (saving)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(libraryPath));
                    // Written beside the list and swapped in, so a failed write never leaves half a list.
                    var temporary = libraryPath + ".tmp";
                    File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(Library));
                    if (File.Exists(libraryPath)) File.Replace(temporary, libraryPath, null); else File.Move(temporary, libraryPath);
                    StorageError = null;
                }
                catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException)
                {
                    StorageError = "The download list could not be saved: " + failure.Message;
                }
            }
        }

        async Task RunAsync(DownloadItem item, CancellationToken token)
        {
            try
            {
                if (item.IsHls) await AssembleHlsAsync(item, token); else await DownloadAsync(item, token);
                token.ThrowIfCancellationRequested();
                await RecheckSecurityAsync(item);
            }
            catch (Exception failure)
            {
                // A canceled transfer was paused, removed or stopped, and its state is set already.
                if (!token.IsCancellationRequested)
                {
                    item.State = DownloadState.Failed;
                    item.Error = failure.GetBaseException().Message;
                }
            }
            finally
            {
                item.Speed = 0;
                item.StreamStatus = null;
                lock (running) running.Remove(item);
            }
        }

        /// <summary>
        /// Continues from the bytes on disk when the server answers the Range request with 206,
        /// and starts over otherwise.
        /// </summary>
        async Task DownloadAsync(DownloadItem item, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, item.Url))
            {
                if (!string.IsNullOrEmpty(item.Referrer)) request.Headers.Referrer = new Uri(item.Referrer);
                if (!string.IsNullOrEmpty(item.UserAgent)) request.Headers.TryAddWithoutValidation("User-Agent", item.UserAgent);
                long existing = File.Exists(item.FilePath) ? new FileInfo(item.FilePath).Length : 0;
                if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                // Disposing the response ends a read that doesn't watch the token.
                using (token.Register(response.Dispose))
                {
                    response.EnsureSuccessStatusCode();
                    bool append = response.StatusCode == HttpStatusCode.PartialContent;
                    item.Received = append ? existing : 0;
                    var length = response.Content.Headers.ContentLength;
                    item.Total = length.HasValue ? item.Received + length.Value : -1;
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = new FileStream(item.FilePath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        var buffer = new byte[81920];
                        var clock = Stopwatch.StartNew();
                        long mark = item.Received;
                        for (int read; (read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0;)
                        {
                            await output.WriteAsync(buffer, 0, read, token);
                            item.Received += read;
                            if (item.Total > 0) item.ProgressFraction = (double)item.Received / item.Total;
                            if (clock.ElapsedMilliseconds >= 500) { item.Speed = (item.Received - mark) * 1000 / clock.ElapsedMilliseconds; mark = item.Received; clock.Restart(); }
                        }
                    }
                    item.Total = item.Received;
                    item.ProgressFraction = 1;
                }
            }
        }
    }
}
