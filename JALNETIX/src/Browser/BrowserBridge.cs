/*
 * Receives download commands from a browser over a per-user named pipe, validates them, passes
 * them to a handler and writes back a reply. Protocol frames every message as a 4-byte length
 * prefix followed by UTF-8 JSON, capped at 64 KiB in both directions. BrowserBridge starts a
 * background loop in its constructor that serves one client at a time with a fresh pipe per
 * connection: it reads one request, deserializes and validates it, awaits the handler or a
 * 15-second timeout, then writes a BrowserReply that carries any exception message as error. The
 * pipe being served is kept in a field under a lock, so Dispose can cancel the loop and close that
 * pipe from another thread.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace JALNETIX.Browser
{
    public sealed class BrowserDownloadRequest
    {
        public string Action { get; set; }
        public string Url { get; set; }
        public string FileName { get; set; }
        public string Referrer { get; set; }
        public string UserAgent { get; set; }
        public string ExpectedSha256 { get; set; }
        public bool RiskApproved { get; set; }

        public void Validate()
        {
            if (Action != "download" && Action != "downloadHls")
                throw new ArgumentException("Unknown browser command. Update MELVOLIN and its browser connection, then retry.");
            // Short-circuit order means Url.Length is read only after HttpUrl has rejected a null
            // or malformed Url.
            if (!Protocol.HttpUrl(Url) || Url.Length > 16384)
                throw new ArgumentException("A valid HTTP/HTTPS video URL is required.");
            // A null or empty referrer is allowed; only a supplied one must be an HTTP(S) URL.
            if (!string.IsNullOrEmpty(Referrer) && (!Protocol.HttpUrl(Referrer) || Referrer.Length > 16384))
                throw new ArgumentException("Invalid referring page.");
            if (UserAgent != null && (UserAgent.Length > 1024 || UserAgent.IndexOfAny(new[] { '\r', '\n' }) >= 0))
                throw new ArgumentException("Invalid browser user agent.");
            if (FileName != null && FileName.Length > 240) throw new ArgumentException("File name is too long.");
            // \A and \z anchor the whole string, so 63 or 65 hex digits fail; a blank value means
            // no hash is expected.
            if (!string.IsNullOrWhiteSpace(ExpectedSha256) && !System.Text.RegularExpressions.Regex.IsMatch(ExpectedSha256, @"\A[0-9a-fA-F]{64}\z"))
                throw new ArgumentException("The expected SHA-256 must contain exactly 64 hexadecimal characters.");
            if (new Uri(Url).AbsolutePath.EndsWith(".mpd", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("DASH playlist assembly is not supported yet.");
        }
        /// <summary>
        /// Constructs a Uri from Url, so it assumes Validate has passed. Example: FileName null and
        /// path "/clips/a%20b.mp4" unescapes to "a b.mp4".
        /// </summary>
        public string SafeFileName()
        {
            var name = FileName;
            if (string.IsNullOrWhiteSpace(name)) name = System.IO.Path.GetFileName(Uri.UnescapeDataString(new Uri(Url).AbsolutePath));
            if (string.IsNullOrWhiteSpace(name)) name = "video.mp4";
            // Each invalid character, path separators included, becomes '_', e.g. "a:b?.mp4"
            // becomes "a_b_.mp4".
            foreach (var c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = name.Trim().TrimEnd('.', ' ');
            // A name made only of dots or spaces is empty after trimming and falls back here.
            if (string.IsNullOrWhiteSpace(name)) name = "video.mp4";
            // Example: a 200-character name ending ".mp4" becomes its first 160 characters plus
            // ".mp4", 164 in all; the appended extension is capped at 20 characters.
            if (name.Length > 180) name = name.Substring(0, 160) + System.IO.Path.GetExtension(name).Substring(0, Math.Min(20, System.IO.Path.GetExtension(name).Length));
            // Root is the text before the first dot, so "con.txt" gives "CON" and becomes
            // "video_con.txt"; "com1.mp4" is caught by the pattern.
            var root = name.Split('.')[0].ToUpperInvariant();
            if (root == "CON" || root == "PRN" || root == "AUX" || root == "NUL" ||
                System.Text.RegularExpressions.Regex.IsMatch(root, "^(COM|LPT)[1-9]$")) name = "video_" + name;
            return name;
        }
    }
    /// <summary>
    /// JavaScriptSerializer uses these lowercase property names as the JSON keys unchanged.
    /// </summary>
    public sealed class BrowserReply { public bool ok { get; set; } public string error { get; set; } public string fileName { get; set; } public bool requiresApproval { get; set; } public string warnings { get; set; } }
    public static class Protocol
    {
        public const string ExtensionId = "endhpmjbfpjdpakihkomnppdbdfeegpb";
        public const string Origin = "chrome-extension://" + ExtensionId + "/";
        public const string HostName = "com.flow.download_manager";
        public const int MaxMessage = 64 * 1024;
        /// <summary>
        /// Embeds the current user's SID, so each Windows account gets its own pipe name.
        /// </summary>
        public static string PipeName => "FlowDownload.Browser." + WindowsIdentity.GetCurrent().User.Value;
        /// <summary>
        /// Accepts only absolute http or https URLs with no user-info part.
        /// </summary>
        public static bool HttpUrl(string text) { Uri u; return Uri.TryCreate(text, UriKind.Absolute, out u) && (u.Scheme == "https" || u.Scheme == "http") && string.IsNullOrEmpty(u.UserInfo); }
        /// <summary>
        /// Returns null only when the stream ends before any byte arrives, which the caller treats
        /// as a client that left without sending. The prefix uses BitConverter's machine byte
        /// order; a size below 1 or above 65536 is rejected. The decoder throws on invalid UTF-8.
        /// </summary>
        public static async Task<string> ReadAsync(System.IO.Stream stream, CancellationToken token)
        {
            // A single read may return 1 to 4 bytes; ReadExactly fills in the rest of the prefix.
            byte[] length = new byte[4]; int first = await stream.ReadAsync(length, 0, 4, token).ConfigureAwait(false);
            if (first == 0) return null; await ReadExactly(stream, length, first, 4 - first, token).ConfigureAwait(false);
            var size = BitConverter.ToInt32(length, 0); if (size < 1 || size > MaxMessage) throw new System.IO.InvalidDataException("Browser message exceeds the permitted size.");
            var bytes = new byte[size]; await ReadExactly(stream, bytes, 0, size, token).ConfigureAwait(false);
            return new System.Text.UTF8Encoding(false, true).GetString(bytes);
        }
        /// <summary>
        /// Loops until count bytes arrive; a zero-byte read means the peer closed mid-message.
        /// </summary>
        private static async Task ReadExactly(System.IO.Stream stream, byte[] buffer, int offset, int count, CancellationToken token)
        { while (count > 0) { int read = await stream.ReadAsync(buffer, offset, count, token).ConfigureAwait(false); if (read == 0) throw new System.IO.EndOfStreamException("The browser connection ended unexpectedly."); offset += read; count -= read; } }
        /// <summary>
        /// Mirrors ReadAsync's framing, checks the size after encoding, and flushes so the reply is
        /// sent before the pipe is closed.
        /// </summary>
        public static async Task WriteAsync(System.IO.Stream stream, object value, CancellationToken token)
        { var bytes = System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value)); if (bytes.Length > MaxMessage) throw new System.IO.InvalidDataException("Browser message exceeds the permitted size."); var length = BitConverter.GetBytes(bytes.Length); await stream.WriteAsync(length, 0, 4, token).ConfigureAwait(false); await stream.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false); await stream.FlushAsync(token).ConfigureAwait(false); }
    }
    internal sealed class BrowserBridge : IDisposable
    {
        private readonly Func<BrowserDownloadRequest, Task<BrowserReply>> receive;
        private readonly string pipeName;
        private readonly CancellationTokenSource stopped = new CancellationTokenSource();
        private readonly object gate = new object();
        /// <summary>
        /// The pipe being served, guarded by gate and reset to null after each connection.
        /// </summary>
        private System.IO.Pipes.NamedPipeServerStream current;

        public BrowserBridge(Func<BrowserDownloadRequest, Task<BrowserReply>> handler, string name = null)
        {
            receive = handler; pipeName = name ?? Protocol.PipeName;
            // Listen starts on the thread pool at once; Completion faults if an exception outside
            // the caught types escapes the loop.
            Completion = Task.Run(Listen);
        }
        public Task Completion { get; private set; }
        private async Task Listen()
        {
            while (!stopped.IsCancellationRequested)
            {
                try
                {
                    var security = new System.IO.Pipes.PipeSecurity();
                    // Turns off inheritance and drops inherited rules, so only the two rules below
                    // govern access.
                    security.SetAccessRuleProtection(true, false);
                    // Denies access over network logons; a deny rule takes precedence over the
                    // allow rule for the same user.
                    security.AddAccessRule(new System.IO.Pipes.PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), System.IO.Pipes.PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
                    security.AddAccessRule(new System.IO.Pipes.PipeAccessRule(WindowsIdentity.GetCurrent().User, System.IO.Pipes.PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                    using (var pipe = new System.IO.Pipes.NamedPipeServerStream(pipeName, System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous, 4096, 4096, security))
                    {
                        // Checked under the same lock Dispose uses: either Dispose already ran and
                        // the loop exits, or Dispose will find this pipe in current and close it.
                        lock (gate) { if (stopped.IsCancellationRequested) break; current = pipe; }
                        await pipe.WaitForConnectionAsync(stopped.Token).ConfigureAwait(false);
                        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopped.Token))
                        {
                            // This one 15-second budget covers the read and the handler. The
                            // reply is written even after it runs out, so the error reaches the
                            // browser.
                            timeout.CancelAfter(TimeSpan.FromSeconds(15));
                            BrowserReply reply;
                            try
                            {
                                var json = await Protocol.ReadAsync(pipe, timeout.Token).ConfigureAwait(false);
                                // The client closed without sending; the pipe is disposed and a
                                // new one is created for the next client.
                                if (json == null) continue;
                                var request = new JavaScriptSerializer().Deserialize<BrowserDownloadRequest>(json);
                                if (request == null) throw new System.IO.InvalidDataException("Empty browser request.");
                                request.Validate();
                                // The handler takes no token, so it races a task that is cancelled
                                // on timeout; the inner await returns the reply or rethrows, and a
                                // timeout ends up as the reply's error text while the handler's
                                // task is not cancelled.
                                var canceled = new TaskCompletionSource<BrowserReply>();
                                using (timeout.Token.Register(() => canceled.TrySetCanceled()))
                                    reply = await (await Task.WhenAny(receive(request), canceled.Task).ConfigureAwait(false)).ConfigureAwait(false);
                            }
                            catch (Exception ex) { reply = new BrowserReply { error = ex.Message }; }
                            await Protocol.WriteAsync(pipe, reply, stopped.Token).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException || ex is OperationCanceledException)
                {
                    // Once stopped, exit; otherwise wait 100 ms so repeated I/O errors do not spin
                    // the loop.
                    if (stopped.IsCancellationRequested) break;
                    await Task.Delay(100).ConfigureAwait(false);
                }
                finally { lock (gate) { current = null; } }
            }
        }
        /// <summary>
        /// Cancels first so Listen sees the stop under the lock, then closes the current pipe to
        /// end a pending wait or read.
        /// </summary>
        public void Dispose() { stopped.Cancel(); lock (gate) current?.Dispose(); }
    }
}
