/*
 * Acts as the native messaging host: it reads one framed message from the browser on standard
 * input and writes one framed reply to standard output. A ping is answered directly. Any other
 * request is validated and forwarded over the per-user named pipe to MELVOLIN.exe, which is
 * launched from the host's own folder if nothing is listening, and that process's reply is relayed
 * back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using JALNETIX.Browser;

namespace MELVOLIN.NativeHost {
    internal static class Host {
        /// <summary>
        /// Exits with 1 unless the first argument equals the extension origin; errors outside
        /// request handling, such as a malformed frame, go to standard error with exit code 1.
        /// </summary>
        private static int Main(string[] args) {
            if (args.Length == 0 || args[0] != Protocol.Origin) return 1;
            try { Run().GetAwaiter().GetResult(); return 0; }
            catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 1; }
        }

        private static async Task Run() {
            using (Stream input = Console.OpenStandardInput())
            using (Stream output = Console.OpenStandardOutput()) {
                string message = await Protocol.ReadAsync(input, CancellationToken.None);
                if (message == null) return;
                BrowserReply response;
                try {
                    BrowserDownloadRequest request = new JavaScriptSerializer().Deserialize<BrowserDownloadRequest>(message);
                    if (request == null) throw new ArgumentException("Empty browser request.");
                    if (request.Action == "ping") response = new BrowserReply { ok = true };
                    else { request.Validate(); response = await Deliver(request); }
                } catch (Exception exception) { response = new BrowserReply { error = exception.Message }; }
                await Protocol.WriteAsync(output, response, CancellationToken.None);
            }
        }

        private static async Task<BrowserReply> Deliver(BrowserDownloadRequest request) {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", Protocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20))) {
                // The first wait is only 800 ms; a TimeoutException means no listener, so the main
                // executable is started and given up to 15 more seconds.
                try { await pipe.ConnectAsync(800, timeout.Token); }
                catch (TimeoutException) {
                    string executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MELVOLIN.exe");
                    if (!File.Exists(executable)) throw new FileNotFoundException("MELVOLIN.exe is missing. Run MELVOLIN-Setup.exe to repair the installation.");
                    Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(executable) });
                    await pipe.ConnectAsync(15000, timeout.Token);
                }
                await Protocol.WriteAsync(pipe, request, timeout.Token);
                string answer = await Protocol.ReadAsync(pipe, timeout.Token);
                if (answer == null) throw new IOException("MELVOLIN closed the browser connection. Try again.");
                // The answer is deserialized into BrowserReply, so any fields that class does not
                // define are dropped before the reply is written back to the browser.
                return new JavaScriptSerializer().Deserialize<BrowserReply>(answer);
            }
        }
    }
}
