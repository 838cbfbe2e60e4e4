using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using JALNETIX;
using Xunit;
using static MELVOLIN.Tests.TestServer;

namespace MELVOLIN.Tests
{
    public class HlsTests : LocalDownloads
    {
        static string Ffmpeg(string tool, string arguments)
        {
            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, tool), arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        DownloadItem Start(string playlist)
        {
            var item = manager.Add(server.Root + playlist, folder, playlist, true, null, null, true, null, true);
            manager.Pump();
            return item;
        }

        [Fact]
        public void APlaylistIsAssembledIntoOneVideoAndSurvivesAPause()
        {
            // Twenty one-second segments, served slowly enough to be seen at work once FFmpeg has
            // probed the first few.
            var stream = Directory.CreateDirectory(Path.Combine(folder, "stream")).FullName;
            Ffmpeg("ffmpeg.exe", "-v error -f lavfi -i testsrc=duration=20:size=160x120:rate=10 -f lavfi -i sine=duration=20 -c:v libx264 -g 10 -c:a aac -f hls -hls_time 1 -hls_playlist_type vod \"" + Path.Combine(stream, "live.m3u8") + "\"");
            foreach (var file in Directory.GetFiles(stream)) server.Files["/" + Path.GetFileName(file)] = File.ReadAllBytes(file);
            server.Delay = 400;

            var item = Start("live.m3u8");
            Assert.Equal("live.mp4", item.FileName);
            PumpUntil(() => item.State == DownloadState.Downloading && item.ProgressFraction > 0);
            Assert.InRange(item.StreamDurationSeconds, 19.5, 20.5);
            manager.Pause(item);
            PumpUntil(() => manager.ActiveCount == 0);
            Assert.Equal(DownloadState.Paused, item.State);

            server.Delay = 0;
            manager.Resume(item);
            manager.Pump();
            PumpUntil(() => item.State == DownloadState.Completed || item.State == DownloadState.Failed);
            Assert.Null(item.Error);
            Assert.Equal(1, item.ProgressFraction);
            Assert.Equal(new FileInfo(item.FilePath).Length, item.Total);
            var duration = double.Parse(Ffmpeg("ffprobe.exe", "-v error -show_entries format=duration -of csv=p=0 \"" + item.FilePath + "\""), CultureInfo.InvariantCulture);
            Assert.InRange(duration, 19.5, 20.5);
        }

        [Fact]
        public void AMissingPlaylistFailsWithFfmpegsError()
        {
            var item = Start("missing.m3u8");
            PumpUntil(() => item.State == DownloadState.Failed || item.State == DownloadState.Completed);
            Assert.Equal(DownloadState.Failed, item.State);
            Assert.Contains("404", item.Error);
        }
    }
}
