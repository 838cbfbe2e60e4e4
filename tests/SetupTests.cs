/*
 * Checks that InstallEngine refuses bad setup payloads. Payload builds an in-memory zip holding an
 * optional package.json, and Manifest writes one with a single listed file. Refusal runs Extract
 * into a fresh temporary folder, expects InvalidDataException and returns its message. A last test
 * confirms that Uninstall refuses a folder with no installation record.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using MELVOLIN.Setup;
using Xunit;

namespace MELVOLIN.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// 64 lowercase hex digits, a valid build id, also reused as the listed file's Sha256.
        /// </summary>
        const string BuildId = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        static MemoryStream Payload(string manifest)
        {
            var stream = new MemoryStream();
            // leaveOpen is true because disposing the archive writes the zip's directory into the
            // stream, which is then read again from position 0. With a null manifest the zip is
            // empty.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                if (manifest != null)
                    using (var writer = new StreamWriter(archive.CreateEntry("package.json").Open(), Encoding.UTF8)) writer.Write(manifest);
            stream.Position = 0;
            return stream;
        }

        static string Manifest(string version, string buildId, string path) =>
            "{\"Version\":\"" + version + "\",\"BuildId\":\"" + buildId + "\",\"Files\":[{\"Path\":\"" + path + "\",\"Size\":1,\"Sha256\":\"" + BuildId + "\"}]}";

        static string Refusal(MemoryStream payload)
        {
            var destination = Path.Combine(Path.GetTempPath(), "melvolin-setup-" + Guid.NewGuid().ToString("N"));
            try { return Assert.Throws<InvalidDataException>(() => InstallEngine.Extract(payload, destination, null)).Message; }
            finally { Directory.Delete(destination, true); }
        }

        [Fact]
        public void ExtractRefusesMissingOrInvalidManifests()
        {
            Assert.Equal("The setup manifest is missing or invalid.", Refusal(Payload(null)));
            // A non-numeric version and a build id that is not 64 hex digits get the same message.
            Assert.Equal("The setup version or manifest is invalid.", Refusal(Payload(Manifest("one", BuildId, "app/MELVOLIN.exe"))));
            Assert.Equal("The setup version or manifest is invalid.", Refusal(Payload(Manifest("1.0.0", "ABC", "app/MELVOLIN.exe"))));
        }

        /// <summary>
        /// Refused: a parent-directory escape, a doubled backslash (the literal holds two), a
        /// drive-rooted path, and names ending in a dot or a space.
        /// </summary>
        [Theory]
        [InlineData("app/../../evil.exe")]
        [InlineData("app\\\\MELVOLIN.exe")]
        [InlineData("C:/Windows/evil.exe")]
        [InlineData("app/MELVOLIN.exe.")]
        [InlineData("app/MELVOLIN.exe ")]
        public void ExtractRefusesUnsafeListedPaths(string path)
        {
            Assert.Equal("The setup contains an unsafe file path.", Refusal(Payload(Manifest("1.0.0", BuildId, path))));
        }

        [Fact]
        public void UninstallRefusesARootWithoutAnInstallation()
        {
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melvolin-root-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                // A new empty folder holds no installation record, so Uninstall throws an
                // IOException.
                var error = Assert.Throws<IOException>(() => new InstallEngine(new WindowsIntegration()).Uninstall(root));
                Assert.Equal("The MELVOLIN installation record was not found.", error.Message);
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
