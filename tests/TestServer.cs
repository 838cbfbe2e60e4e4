/*
 * Provides the HTTP server and fixtures for the download tests. TestServer binds a free loopback
 * port and answers each request on its own task from the Files table. It records every Range
 * header and writes bodies in 16 KB chunks, optionally slowed by Delay. LocalDownloads gives each
 * test a server, scratch folder and DownloadManager and removes them on Dispose. Tests change
 * process-wide state such as ProgramFiles, so parallel runs are disabled for the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JALNETIX;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELVOLIN.Tests
{
    /// <summary>
    /// Serves files on 127.0.0.1 in 16 KB chunks, honours "bytes=N-" ranges and records them.
    /// Delay slows each chunk, so a transfer can be caught while it runs.
    /// </summary>
    sealed class TestServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keyed by URL path with its leading slash, e.g. "/clean.bin".
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Holds each request's Range header, or null when there is none. It is locked because
        /// requests are answered on separate tasks.
        /// </summary>
        public readonly List<string> Ranges = new List<string>();
        public int Delay;
        public string Root { get; }

        public TestServer()
        {
            // Binding port 0 lets the system pick a free port, whose number is reused for the
            // HttpListener prefix after the probe stops.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Root);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // After Dispose closes the listener, GetContextAsync throws and the loop ends.
                    try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                    var _ = Task.Run(() => Answer(context));
                }
            });
        }

        void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                if (!Files.TryGetValue(context.Request.Url.AbsolutePath, out var body)) { response.StatusCode = 404; return; }
                string range = context.Request.Headers["Range"];
                lock (Ranges) Ranges.Add(range);
                // Skips the six characters of "bytes=" and the trailing dash, so "bytes=32768-"
                // resumes at 32768.
                long from = range == null ? 0 : long.Parse(range.Substring(6).TrimEnd('-'));
                if (range != null)
                {
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
                }
                response.ContentLength64 = body.Length - from;
                // A 50000-byte body sent from offset 0 goes out as three 16384-byte chunks and a
                // last one of 848 bytes.
                for (long at = from; at < body.Length; at += 16384)
                {
                    response.OutputStream.Write(body, (int)at, (int)Math.Min(16384, body.Length - at));
                    if (Delay > 0) Thread.Sleep(Delay);
                }
            }
            catch (Exception) { }  // the client went away
            finally { try { response.Close(); } catch (Exception) { } }
        }

        public void Dispose() => listener.Close();

        public static byte[] Bytes(int size)
        {
            var bytes = new byte[size];
            // Seeding with the size gives the same bytes on every call with that size.
            new Random(size).NextBytes(bytes);
            return bytes;
        }

        public static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melvolin-test-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>The checkout's root, found from the test's output folder.</summary>
        public static string RepositoryRoot()
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "MELVOLIN.slnx"))) directory = directory.Parent;
            return directory.FullName;
        }

        /// <summary>Runs the window's messages, and its timer with them, until the condition holds.</summary>
        public static void PumpUntil(Func<bool> condition, int seconds = 30)
        {
            // DoEvents runs queued window messages, so timer-driven work on this thread advances.
            // The assertion fails with "Timed out" once the deadline passes.
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// A local server, a scratch folder and the Defender stand-in, for the tests that download.
    /// </summary>
    public abstract class LocalDownloads : IDisposable
    {
        internal readonly TestServer server = new TestServer();
        protected readonly string folder = TestServer.TempFolder();
        protected readonly string list;
        protected readonly DownloadManager manager;

        protected LocalDownloads()
        {
            list = Path.Combine(folder, "list", "downloads.json");
            // ProgramFiles is process-wide. It points at the repository's stubs folder, where the
            // manager looks for its scanner.
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(TestServer.RepositoryRoot(), "stubs"));
            manager = new DownloadManager(list);
            manager.Library.Folder = folder;
        }

        public void Dispose()
        {
            server.Dispose();
            // An IOException while deleting, such as one from a file still in use, is ignored.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
