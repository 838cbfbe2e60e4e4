using System;
using System.IO;
using System.Linq;
using JALNETIX;
using JALNETIX.Browser;
using Xunit;
using static MELVOLIN.Tests.TestServer;

namespace MELVOLIN.Tests
{
    public class DownloadTests : LocalDownloads
    {
        DownloadItem Add(DownloadManager manager, string name, bool start = true) =>
            manager.Add(server.Root + name, folder, name, start, null, null, false, null, true);

        [Fact]
        public void BrowserRequestsAreAnsweredAndFetchedThroughTheWindow()
        {
            server.Files["/clip.mp4"] = Bytes(300000);
            using (var form = new Form1(manager))
            {
                var handle = form.Handle;
                BrowserReply Ask(BrowserDownloadRequest request)
                {
                    var reply = form.ReceiveBrowserDownload(request);
                    PumpUntil(() => reply.IsCompleted);
                    return reply.Result;
                }

                var added = Ask(new BrowserDownloadRequest { Action = "download", Url = server.Root + "clip.mp4", RiskApproved = true });
                Assert.True(added.ok);
                Assert.Equal("clip.mp4", added.fileName);
                var item = manager.Library.Items.Single();
                // The window's timer pumps the queue.
                PumpUntil(() => item.State == DownloadState.Completed);
                Assert.Equal(300000, item.Total);
                Assert.Equal(server.Files["/clip.mp4"], File.ReadAllBytes(Path.Combine(folder, "clip.mp4")));

                var risky = Ask(new BrowserDownloadRequest { Action = "download", Url = server.Root + "setup.exe" });
                Assert.True(risky.requiresApproval);
                Assert.Contains("plain HTTP", risky.warnings);
                Assert.Contains("program or script", risky.warnings);

                var invalid = Ask(new BrowserDownloadRequest { Action = "download", Url = "ftp://127.0.0.1/clip.mp4" });
                Assert.False(invalid.ok);
                Assert.Equal("A valid HTTP/HTTPS video URL is required.", invalid.error);
                Assert.Single(manager.Library.Items);
            }
        }

        [Fact]
        public void PauseAndResumeContinueFromTheBytesReceived()
        {
            server.Files["/big.bin"] = Bytes(1 << 20);
            server.Delay = 20;
            var item = Add(manager, "big.bin");
            manager.Pump();
            PumpUntil(() => item.Received > 100000);
            manager.Pause(item);
            PumpUntil(() => manager.ActiveCount == 0);
            Assert.Equal(DownloadState.Paused, item.State);
            long kept = new FileInfo(item.FilePath).Length;
            Assert.InRange(kept, 100000, (1 << 20) - 1);

            server.Delay = 0;
            manager.Resume(item);
            manager.Pump();
            PumpUntil(() => item.State == DownloadState.Completed);
            Assert.Equal("bytes=" + kept + "-", server.Ranges.Last());
            Assert.Equal(server.Files["/big.bin"], File.ReadAllBytes(item.FilePath));
        }

        [Fact]
        public void TheQueueRunsOnlyAsManyAsAllowed()
        {
            server.Delay = 10;
            manager.Library.ParallelDownloads = 1;
            var items = Enumerable.Range(1, 3).Select(n => { server.Files["/" + n + ".bin"] = Bytes(200000); return Add(manager, n + ".bin"); }).ToList();
            PumpUntil(() =>
            {
                manager.Pump();
                Assert.True(items.Count(i => i.State == DownloadState.Downloading || i.State == DownloadState.Checking) <= 1);
                return items.All(i => i.State == DownloadState.Completed);
            });
            // A second file with the same name gets a name of its own.
            Assert.Equal("1 (1).bin", Add(manager, "1.bin", false).FileName);
        }

        [Fact]
        public void TheListIsSavedAndReloadedAndClosingLeavesTransfersPaused()
        {
            server.Files["/slow.bin"] = Bytes(1 << 20);
            server.Delay = 20;
            var kept = Add(manager, "slow.bin");
            var removed = Add(manager, "other.bin", false);
            manager.Remove(removed);
            using (var form = new Form1(manager))
            {
                form.Show();
                PumpUntil(() => kept.Received > 0);
                form.Close();
                PumpUntil(() => form.IsDisposed);
            }

            var reloaded = new DownloadManager(list);
            Assert.Null(reloaded.StorageError);
            var item = reloaded.Library.Items.Single();
            Assert.Equal(DownloadState.Paused, item.State);
            Assert.Equal(kept.Url, item.Url);
            Assert.Equal(kept.FilePath, item.FilePath);
            Assert.InRange(item.Received, 1, (1 << 20) - 1);
            Assert.Equal(folder, reloaded.Library.Folder);
        }

        [Fact]
        public void AnUnreadableListIsReportedAndLeftAsItIs()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(list));
            File.WriteAllText(list, "{ not json");
            var unreadable = new DownloadManager(list);
            Assert.NotNull(unreadable.StorageError);
            Assert.Empty(unreadable.Library.Items);
            unreadable.Save();
            Assert.Equal("{ not json", File.ReadAllText(list));
        }
    }
}
