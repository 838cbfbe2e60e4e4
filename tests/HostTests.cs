using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace MELVOLIN.Tests
{
    public class HostTests
    {
        const string Origin = "chrome-extension://endhpmjbfpjdpakihkomnppdbdfeegpb/";

        /// <summary>Starts the host as Chrome does: the origin argument, one framed message on stdin.</summary>
        static (int exit, string reply) Launch(string origin, string json)
        {
            var host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MELVOLIN.BrowserHost.exe");
            var start = new ProcessStartInfo(host, origin)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                var body = Encoding.UTF8.GetBytes(json);
                var input = process.StandardInput.BaseStream;
                input.Write(BitConverter.GetBytes(body.Length), 0, 4);
                input.Write(body, 0, body.Length);
                input.Close();
                var output = new MemoryStream();
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                var bytes = output.ToArray();
                if (bytes.Length == 0) return (process.ExitCode, null);
                Assert.Equal(bytes.Length - 4, BitConverter.ToInt32(bytes, 0));
                return (process.ExitCode, Encoding.UTF8.GetString(bytes, 4, bytes.Length - 4));
            }
        }

        [Fact]
        public void HostAnswersChromeAndRefusesOtherOrigins()
        {
            var ping = Launch(Origin, "{\"Action\":\"ping\"}");
            Assert.Equal(0, ping.exit);
            Assert.Contains("\"ok\":true", ping.reply);

            var invalid = Launch(Origin, "{\"Action\":\"download\",\"Url\":\"ftp://example.test/a.mp4\"}");
            Assert.Contains("\"ok\":false", invalid.reply);
            Assert.Contains("A valid HTTP/HTTPS video URL is required.", invalid.reply);

            var stranger = Launch("chrome-extension://abcdefghijklmnopabcdefghijklmnop/", "{\"Action\":\"ping\"}");
            Assert.Equal(1, stranger.exit);
            Assert.Null(stranger.reply);
        }
    }
}
