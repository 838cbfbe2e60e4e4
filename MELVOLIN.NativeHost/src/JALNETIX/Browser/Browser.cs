/*
 * Defines the request and reply shapes exchanged with the browser extension and the framing that
 * carries them. A request is deserialized from JSON, then checked by Validate, and SafeFileName
 * can derive a file name from it. Protocol supplies the length-prefixed read and write used on
 * both the standard streams and the named pipe. It also provides the per-user pipe name and the
 * URL check that Validate relies on. Each frame is a four-byte length followed by UTF-8 JSON of at
 * most 64 KiB.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace JALNETIX.Browser {
    public sealed class BrowserDownloadRequest {
        public string Action { get; set; }
        public string Url { get; set; }
        public string FileName { get; set; }
        public string Referrer { get; set; }
        public string UserAgent { get; set; }
        public string ExpectedSha256 { get; set; }
        public bool RiskApproved { get; set; }

        /// <summary>
        /// Throws ArgumentException with a user-facing message on the first rule that fails; a null
        /// Url fails HttpUrl, while Referrer, UserAgent, FileName and ExpectedSha256 may be left
        /// empty.
        /// </summary>
        public void Validate() {
            if (Action != "download" && Action != "downloadHls") throw new ArgumentException("Unknown browser command. Update MELVOLIN and its browser connection, then retry.");
            if (!Protocol.HttpUrl(Url) || Url.Length > 16384) throw new ArgumentException("A valid HTTP/HTTPS video URL is required.");
            if (!string.IsNullOrEmpty(Referrer) && (!Protocol.HttpUrl(Referrer) || Referrer.Length > 16384)) throw new ArgumentException("Invalid referring page.");
            // A carriage return or line feed in the user agent is rejected, so the value cannot
            // span lines.
            if (UserAgent != null && (UserAgent.Length > 1024 || UserAgent.IndexOfAny(new[] { '\r', '\n' }) >= 0)) throw new ArgumentException("Invalid browser user agent.");
            if (FileName != null && FileName.Length > 240) throw new ArgumentException("File name is too long.");
            if (!string.IsNullOrWhiteSpace(ExpectedSha256) && !System.Text.RegularExpressions.Regex.IsMatch(ExpectedSha256, @"\A[0-9a-fA-F]{64}\z")) throw new ArgumentException("The expected SHA-256 must contain exactly 64 hexadecimal characters.");
            // Url has already passed HttpUrl, so this constructor gets an absolute URL; only the
            // path is tested, so a query string does not hide an .mpd ending.
            string path = new Uri(Url).AbsolutePath;
            if (path.EndsWith(".mpd", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("DASH playlist assembly is not supported yet.");
        }

        /// <summary>
        /// Falls back from FileName to the last segment of the unescaped URL path, then to
        /// video.mp4, and replaces characters Windows forbids in file names with underscores.
        /// </summary>
        public string SafeFileName() {
            string name = FileName;
            if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileName(Uri.UnescapeDataString(new Uri(Url).AbsolutePath));
            if (string.IsNullOrWhiteSpace(name)) name = "video.mp4";
            foreach (char invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
            // Trailing dots and spaces are stripped because Windows drops them from file names; if
            // nothing is left, the default name comes back.
            name = name.Trim().TrimEnd('.', ' ');
            if (string.IsNullOrWhiteSpace(name)) name = "video.mp4";
            // Keeps the first 160 characters and appends at most 20 characters of the extension,
            // so a 200-character name ending in .mp4 becomes 164 characters.
            if (name.Length > 180) name = name.Substring(0, 160) + Path.GetExtension(name).Substring(0, Math.Min(20, Path.GetExtension(name).Length));
            // Reserved device names are checked on the part before the first dot, so con.mp4 has
            // root CON and becomes video_con.mp4.
            string root = name.Split('.')[0].ToUpperInvariant();
            if (root == "CON" || root == "PRN" || root == "AUX" || root == "NUL" || System.Text.RegularExpressions.Regex.IsMatch(root, "^(COM|LPT)[1-9]$")) name = "video_" + name;
            return name;
        }
    }

    public sealed class BrowserReply {
        public bool ok { get; set; }
        public string error { get; set; }
        public string fileName { get; set; }
        public bool requiresApproval { get; set; }
        public string warnings { get; set; }
    }

    public static class Protocol {
        // The setup writes this id into allowed_origins of the host manifest (InstallEngine.ExtensionId).
        public const string ExtensionId = "endhpmjbfpjdpakihkomnppdbdfeegpb";
        public const string Origin = "chrome-extension://" + ExtensionId + "/";
        public const string HostName = "com.flow.download_manager";
        public const int MaxMessage = 64 * 1024;

        /// <summary>
        /// Appending the current user's SID gives each Windows account its own pipe name, so the
        /// host and main application meet only within the same user.
        /// </summary>
        public static string PipeName {
            get { return "FlowDownload.Browser." + WindowsIdentity.GetCurrent().User.Value; }
        }

        public static bool HttpUrl(string text) {
            Uri value;
            // Rejects relative URLs, schemes other than http and https, and any URL carrying a
            // user name or password.
            return Uri.TryCreate(text, UriKind.Absolute, out value) && (value.Scheme == Uri.UriSchemeHttps || value.Scheme == Uri.UriSchemeHttp) && string.IsNullOrEmpty(value.UserInfo);
        }

        /// <summary>
        /// Returns null only when the stream ends before any byte of the prefix arrives; a partial
        /// prefix or body ends in EndOfStreamException.
        /// </summary>
        public static async Task<string> ReadAsync(Stream stream, CancellationToken token) {
            byte[] length = new byte[4];
            int first = await stream.ReadAsync(length, 0, 4, token).ConfigureAwait(false);
            if (first == 0) return null;
            await ReadExactly(stream, length, first, 4 - first, token).ConfigureAwait(false);
            // The prefix is read in the machine's byte order, so on little-endian hardware bytes
            // 10 00 00 00 give 16; zero or anything above MaxMessage is refused before the buffer
            // is allocated.
            int size = BitConverter.ToInt32(length, 0);
            if (size < 1 || size > MaxMessage) throw new InvalidDataException("Browser message exceeds the permitted size.");
            byte[] bytes = new byte[size];
            await ReadExactly(stream, bytes, 0, size, token).ConfigureAwait(false);
            // The decoder throws on invalid UTF-8 instead of substituting replacement characters.
            return new UTF8Encoding(false, true).GetString(bytes);
        }

        /// <summary>
        /// Loops because a single ReadAsync may return fewer bytes than requested.
        /// </summary>
        private static async Task ReadExactly(Stream stream, byte[] buffer, int offset, int count, CancellationToken token) {
            while (count > 0) {
                int read = await stream.ReadAsync(buffer, offset, count, token).ConfigureAwait(false);
                if (read == 0) throw new EndOfStreamException("The browser connection ended unexpectedly.");
                offset += read;
                count -= read;
            }
        }

        public static async Task WriteAsync(Stream stream, object value, CancellationToken token) {
            // The size is checked after encoding, so the limit applies to UTF-8 bytes rather than
            // characters.
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
            if (bytes.Length > MaxMessage) throw new InvalidDataException("Browser message exceeds the permitted size.");
            byte[] length = BitConverter.GetBytes(bytes.Length);
            await stream.WriteAsync(length, 0, length.Length, token).ConfigureAwait(false);
            await stream.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false);
            // Flushing pushes the complete frame to the peer, which waits for all of it before
            // answering.
            await stream.FlushAsync(token).ConfigureAwait(false);
        }
    }
}
