/*
 * Tests the download security checks. Fetch serves a body from the local test server, downloads it
 * with an optional expected SHA-256 and waits for a final state. The tests then read the item's
 * integrity and scan results, its message, and whether FileSecurity lets it be opened.
 * RecheckSecurityAsync reruns the checks on a finished item, picking up changes to the file and to
 * the scanner found under ProgramFiles.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using JALNETIX;
using Xunit;
using static MELVOLIN.Tests.TestServer;

namespace MELVOLIN.Tests
{
    public class SecurityTests : LocalDownloads
    {
        /// <summary>
        /// Returns the digest as 64 lowercase hex digits without dashes, the form the item's Sha256
        /// is compared with.
        /// </summary>
        static string Sha256(byte[] bytes) => BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();

        DownloadItem Fetch(string name, byte[] body, string expected)
        {
            server.Files["/" + name] = body;
            var item = manager.Add(server.Root + name, folder, name, true, null, null, false, expected, true);
            manager.Pump();
            // Waiting for either final state lets a failed download end the wait instead of
            // running into the 30-second timeout.
            PumpUntil(() => item.State == DownloadState.Completed || item.State == DownloadState.Failed);
            return item;
        }

        [Fact]
        public async Task DownloadsAreCheckedAfterwardsAndAgainBeforeOpening()
        {
            var body = Bytes(50000);
            // The expected hash is given in upper case while the stored Sha256 is lower case, so
            // the comparison must ignore case.
            var clean = Fetch("clean.bin", body, Sha256(body).ToUpperInvariant());
            Assert.Equal(DownloadState.Completed, clean.State);
            Assert.Equal(Sha256(body), clean.Sha256);
            Assert.Equal(IntegrityStatus.Verified, clean.Integrity);
            Assert.Equal(MalwareScanStatus.NoThreatsDetected, clean.Scan);
            Assert.True(FileSecurity.CanOpen(clean));

            // The expected hash is that of a single zero byte, which does not match the random
            // body, so opening is refused.
            var altered = Fetch("altered.bin", body, Sha256(new byte[1]));
            Assert.Equal(IntegrityStatus.Mismatch, altered.Integrity);
            Assert.Contains("does not match", altered.SecurityMessage);
            Assert.False(FileSecurity.CanOpen(altered));

            // No expected hash is given, so only the scan can block this file.
            var eicar = Fetch("eicar.com.txt", Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*"), null);
            Assert.Equal(MalwareScanStatus.ThreatDetected, eicar.Scan);
            Assert.Contains("EICAR", eicar.SecurityMessage);
            Assert.False(FileSecurity.CanOpen(eicar));

            // The file changed on disk after its download: the check before opening sees it.
            File.AppendAllText(clean.FilePath, "tampered");
            await manager.RecheckSecurityAsync(clean);
            Assert.Equal(IntegrityStatus.Mismatch, clean.Integrity);
            Assert.False(FileSecurity.CanOpen(clean));
        }

        [Fact]
        public async Task EveryScannerAnswerAndAnUnreadableFileAreReported()
        {
            var item = new DownloadItem { State = DownloadState.Completed, FilePath = Path.Combine(folder, "file.bin") };
            File.WriteAllText(item.FilePath, "content");
            var programs = Directory.CreateDirectory(Path.Combine(folder, "Programs")).FullName;
            // With ProgramFiles pointing at an empty folder no scanner is found, and an
            // unavailable scan still allows opening.
            Environment.SetEnvironmentVariable("ProgramFiles", programs);
            await manager.RecheckSecurityAsync(item);
            Assert.Equal(MalwareScanStatus.Unavailable, item.Scan);
            Assert.True(FileSecurity.CanOpen(item));

            // The scanner is looked up as Windows Defender\MpCmdRun.exe under ProgramFiles. Here
            // it is a script that prints a failure and exits with code 2.
            var scanner = Path.Combine(Directory.CreateDirectory(Path.Combine(programs, "Windows Defender")).FullName, "MpCmdRun.exe");
            File.WriteAllText(scanner, "#!/bin/sh\necho 'Scan failed'\nexit 2\n");
            // The script runs only once it is marked executable, so chmod must finish before the
            // recheck.
            var chmod = System.Diagnostics.Process.Start("chmod", "+x \"" + scanner + "\"");
            chmod.WaitForExit();
            await manager.RecheckSecurityAsync(item);
            Assert.Equal(MalwareScanStatus.ThreatOrError, item.Scan);
            Assert.Equal(DownloadState.Completed, item.State);

            // A well-formed expected hash makes the recheck read the file. Because the file has
            // been deleted, hashing fails: Integrity becomes Error and Sha256 is cleared.
            item.ExpectedSha256 = new string('a', 64);
            File.Delete(item.FilePath);
            await manager.RecheckSecurityAsync(item);
            Assert.Equal(IntegrityStatus.Error, item.Integrity);
            Assert.Null(item.Sha256);
            Assert.Contains("could not be read", item.SecurityMessage);
        }

        /// <summary>
        /// Nothing opens before Completed. A mismatch, a threat or a scanner error blocks opening,
        /// while an unreadable hash or an unavailable scan still allows it. Summary parts are
        /// joined with " · ".
        /// </summary>
        [Theory]
        [InlineData(DownloadState.Queued, IntegrityStatus.NotProvided, MalwareScanStatus.NotScanned, "Checked after download", false)]
        [InlineData(DownloadState.Failed, IntegrityStatus.NotProvided, MalwareScanStatus.NotScanned, "Not checked", false)]
        [InlineData(DownloadState.Checking, IntegrityStatus.Checking, MalwareScanStatus.Scanning, "Checking…", false)]
        [InlineData(DownloadState.Completed, IntegrityStatus.Verified, MalwareScanStatus.NoThreatsDetected, "SHA-256 verified · No threats found", true)]
        [InlineData(DownloadState.Completed, IntegrityStatus.NotProvided, MalwareScanStatus.Unavailable, "Not scanned", true)]
        [InlineData(DownloadState.Completed, IntegrityStatus.Error, MalwareScanStatus.NoThreatsDetected, "SHA-256 unreadable · No threats found", true)]
        [InlineData(DownloadState.Completed, IntegrityStatus.Mismatch, MalwareScanStatus.NoThreatsDetected, "SHA-256 mismatch", false)]
        [InlineData(DownloadState.Completed, IntegrityStatus.NotProvided, MalwareScanStatus.ThreatDetected, "Threat detected", false)]
        [InlineData(DownloadState.Completed, IntegrityStatus.Verified, MalwareScanStatus.ThreatOrError, "Defender: threat or error", false)]
        public void SummaryAndCanOpenFollowTheChecks(DownloadState state, IntegrityStatus integrity, MalwareScanStatus scan, string summary, bool canOpen)
        {
            var item = new DownloadItem { State = state, Integrity = integrity, Scan = scan };
            Assert.Equal(summary, FileSecurity.Summary(item));
            Assert.Equal(canOpen, FileSecurity.CanOpen(item));
        }

        [Fact]
        public void LinkWarningsNamePlainHttpProgramsAndHiddenTypes()
        {
            // A https link to a media file gives an empty string. A plain http link, a program
            // extension in any letter case, and a name with two extensions each add a warning.
            Assert.Equal("", FileSecurity.LinkWarnings("https://example.test/movie.mp4", "movie.mp4"));
            Assert.Equal(new[] { "plain HTTP" }, Sentences(FileSecurity.LinkWarnings("http://example.test/movie.mp4", "movie.mp4")));
            Assert.Equal(new[] { "program or script" }, Sentences(FileSecurity.LinkWarnings("https://example.test/setup", "setup.EXE")));
            Assert.Equal(new[] { "program or script", "two extensions" }, Sentences(FileSecurity.LinkWarnings("https://example.test/a", "invoice.pdf.scr")));
        }

        /// <summary>
        /// Reports which of three fixed phrases occur in the warning text, in a fixed order, so the
        /// tests do not depend on the rest of the wording.
        /// </summary>
        static string[] Sentences(string warnings) =>
            new[] { "plain HTTP", "program or script", "two extensions" }.Where(warnings.Contains).ToArray();
    }
}
