/*
 * Installs and removes a self-contained release from a zip payload. Extract checks the payload's
 * package.json limits, paths and hashes, unpacks it into a staging folder and checks the extension
 * key against ExtensionId. Install then moves the app into a versioned folder and swaps in the
 * extension folder. It writes the browser host manifest and the installation record, and hands
 * over to the integration. If any step fails, it undoes the earlier steps and rethrows. Uninstall
 * deletes only the files listed in each version's saved package.json, then prunes directories left
 * empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MELVOLIN.Setup
{
    /// <summary>
    /// One package.json entry: a forward-slash relative path, its exact byte length and its
    /// lowercase hex SHA-256, all checked in Extract.
    /// </summary>
    public sealed class PackageFile { public string Path { get; set; } public long Size { get; set; } public string Sha256 { get; set; } }
    /// <summary>
    /// Extract writes this back to the staging root, and Install copies it into the version folder,
    /// where Uninstall reads it to know which files to delete.
    /// </summary>
    public sealed class PackageManifest { public string Version { get; set; } public string BuildId { get; set; } public string BuiltUtc { get; set; } public List<PackageFile> Files { get; set; } }
    /// <summary>
    /// Serialized to installation.json; AppDirectory is the full path of the versions subfolder
    /// holding the executables.
    /// </summary>
    public sealed class InstalledRelease { public string Version { get; set; } public string BuildId { get; set; } public string AppDirectory { get; set; } public string InstalledUtc { get; set; } }
    /// <summary>
    /// Holds no state of its own beyond the integration, so one instance can run Install and
    /// Uninstall for any root.
    /// </summary>
    public sealed class InstallEngine
    {
        public const string ProductName = "Secure Download Agent";
        public const string ExtensionId = "endhpmjbfpjdpakihkomnppdbdfeegpb";
        public const string HostName = "com.flow.download_manager";
        readonly IWindowsIntegration integration;
        public InstallEngine(IWindowsIntegration integration) { this.integration = integration; }
        /// <summary>
        /// Per-user default root under local application data.
        /// </summary>
        public static string DefaultRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SecureDownloadAgent"); } }

        public static T ReadJson<T>(string path) { return new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(path, Encoding.UTF8)); }
        /// <summary>
        /// Goes through WriteAtomic, so a crash mid-write leaves either the old file or the new
        /// one, not a half-written JSON file.
        /// </summary>
        public static void WriteJson(string path, object value) { WriteAtomic(path, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value))); }
        /// <summary>
        /// The temporary file sits next to the target, on the same volume, so Replace or Move swaps
        /// it in without copying. If either call throws, the finally block removes the leftover
        /// temporary file.
        /// </summary>
        static void WriteAtomic(string path, byte[] bytes)
        {
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, bytes);
            try {
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Returns 64 lowercase hex characters, the same form the manifest regexes require, so
        /// plain string comparison works.
        /// </summary>
        public static string Hash(Stream stream) { using (var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Accepts only forward-slash paths made of ordinary names. "app/a.exe" passes, while "",
        /// "/x", "a//b", "a/", "../x", "x." or "c:x" throw. An entry ending in "/" gives an empty
        /// segment, so archives with explicit directory entries are rejected.
        /// </summary>
        public static string SafeChild(string root, string relative)
        {
            if(string.IsNullOrWhiteSpace(relative)||relative.Contains("\\")||relative.Contains(":")||relative.StartsWith("/")||
               relative.Split('/').Any(p=>p.Length==0||p=="."||p==".."||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0||p.EndsWith(".")||p.EndsWith(" ")))
                throw new InvalidDataException("The setup contains an unsafe file path.");
            var rootFull=Path.GetFullPath(root); var full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
            // A second check on the resolved path: it must start with the root plus a backslash.
            // For root C:\r, "app/a.exe" resolves to C:\r\app\a.exe and passes.
            if(!full.StartsWith(rootFull.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A setup file is outside its destination.");
            return full;
        }

        /// <summary>
        /// Walks from the directory up through every existing parent to the drive root. A junction
        /// or symlink anywhere on that chain aborts, so writes and deletes cannot be redirected
        /// elsewhere.
        /// </summary>
        static void NoReparsePoints(string directory)
        {
            for (var info = new DirectoryInfo(directory); info != null && info.Exists; info = info.Parent)
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("The installation directory cannot be a symbolic link or junction.");
        }

        /// <summary>
        /// The destination is expected to be new. Files are opened with CreateNew, so an existing
        /// file of the same name makes extraction fail. Report receives progress from 0 to 70.
        /// </summary>
        public static PackageManifest Extract(Stream payload, string destination, Action<int,string> report)
        {
            Directory.CreateDirectory(destination); NoReparsePoints(destination);
            using (var archive=new ZipArchive(payload,ZipArchiveMode.Read,true))
            {
                var manifestEntry=archive.GetEntry("package.json");
                // Caps the manifest at 1 MiB before reading it whole into memory.
                if(manifestEntry==null||manifestEntry.Length>1024*1024) throw new InvalidDataException("The setup manifest is missing or invalid.");
                PackageManifest manifest;
                using(var reader=new StreamReader(manifestEntry.Open(),Encoding.UTF8)) manifest=new JavaScriptSerializer().Deserialize<PackageManifest>(reader.ReadToEnd());
                // BuildId must be 64 lowercase hex characters, because Install takes its first 16
                // for the folder name. The file count must be from 1 to 1000.
                Version version; if(manifest==null||!Version.TryParse(manifest.Version,out version)||manifest.BuildId==null||
                    !Regex.IsMatch(manifest.BuildId,"^[a-f0-9]{64}$")||manifest.Files==null||manifest.Files.Count==0||manifest.Files.Count>1000)
                    throw new InvalidDataException("The setup version or manifest is invalid.");
                // Paths are compared case-insensitively, so "App/a.exe" and "app/a.exe" count as a
                // duplicate.
                var manifestPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0;
                foreach(var file in manifest.Files)
                {
                    // Each file is limited to 512 MiB, and the declared sizes are summed for the 1
                    // GiB cap and for progress.
                    SafeChild(destination,file.Path); if(!manifestPaths.Add(file.Path)||file.Size<0||file.Size>512L*1024*1024||file.Sha256==null||!Regex.IsMatch(file.Sha256,"^[a-f0-9]{64}$")) throw new InvalidDataException("The setup file list is invalid."); total+=file.Size;
                }
                if(total>1L*1024*1024*1024) throw new InvalidDataException("The setup expands beyond its size limit.");
                var entries=new Dictionary<string,ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                foreach(var entry in archive.Entries)
                {
                    // Every archive entry must be package.json or a path listed in the manifest.
                    // This keeps unlisted content out, and the earlier size checks then bound what
                    // gets written.
                    SafeChild(destination,entry.FullName);
                    if(entries.ContainsKey(entry.FullName)||(entry.FullName!="package.json"&&!manifestPaths.Contains(entry.FullName))) throw new InvalidDataException("The setup contains unexpected or duplicate files.");
                    entries.Add(entry.FullName,entry);
                }
                long extracted=0;
                foreach(var file in manifest.Files)
                {
                    // Compares the zip's declared uncompressed length with the manifest size
                    // before anything is written.
                    ZipArchiveEntry entry; if(!entries.TryGetValue(file.Path,out entry)||entry.Length!=file.Size) throw new InvalidDataException("A setup file is missing or truncated: "+file.Path);
                    var target=SafeChild(destination,file.Path); Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using(var source=entry.Open()) using(var output=new FileStream(target,FileMode.CreateNew)) source.CopyTo(output);
                    // Hashes the bytes as written to disk rather than the zip stream, and throws
                    // on the first mismatch. The caller's staging cleanup removes partial output.
                    using(var readback=File.OpenRead(target)) if(Hash(readback)!=file.Sha256) throw new InvalidDataException("Setup integrity check failed: "+file.Path);
                    // Progress scales to 70. With total 200 and 50 bytes done, 70*50/200 gives 17.
                    // The zero check covers a manifest whose files are all empty.
                    extracted+=file.Size; if(report!=null)report(total==0?70:(int)(70*extracted/total),"Installing "+Path.GetFileName(target));
                }
                // These paths were all extracted above, so membership in the manifest means the
                // file is present on disk.
                foreach(var required in new[]{"app/MELVOLIN.exe","app/MELVOLIN.BrowserHost.exe","app/MELVOLIN.Maintenance.exe","app/ffmpeg.exe","app/ffprobe.exe","ChromeExtension/manifest.json"})
                    if(!manifestPaths.Contains(required)) throw new InvalidDataException("Required setup component is missing: "+required);
                var installedManifest=ReadJson<Dictionary<string,object>>(SafeChild(destination,"ChromeExtension/manifest.json"));
                // The extension's own version string must equal the package version text exactly,
                // so "1.2" and "1.2.0" do not match.
                object key,manifestVersion;if(installedManifest==null||!installedManifest.TryGetValue("key",out key)||!installedManifest.TryGetValue("version",out manifestVersion)||Convert.ToString(manifestVersion)!=manifest.Version) throw new InvalidDataException("The extension version does not match this setup.");
                // Derives the Chrome extension ID from the base64 key. It hashes the decoded key,
                // keeps 32 hex digits and maps each digit 0–f to a letter a–p (digit 3 becomes
                // 'd'), then compares the result with ExtensionId.
                string extensionId;using(var publicKey=new MemoryStream(Convert.FromBase64String(Convert.ToString(key)))) extensionId=Hash(publicKey).Substring(0,32);if(string.Concat(extensionId.Select(c=>(char)('a'+Convert.ToInt32(c.ToString(),16))))!=ExtensionId)throw new InvalidDataException("The extension identity does not match MELVOLIN.");
                // Replaces the archive's package.json with the validated manifest, which Install
                // later copies into the version folder.
                File.WriteAllText(Path.Combine(destination,"package.json"),new JavaScriptSerializer().Serialize(manifest),Encoding.UTF8);
                return manifest;
            }
        }

        public InstalledRelease Install(Stream payload,string root,bool desktopShortcut,Action<int,string> report)
        {
            // Staging, versions and the extension folder all live under this root, so the later
            // Directory.Move calls stay on one volume.
            root=Path.GetFullPath(root); Directory.CreateDirectory(root); NoReparsePoints(root);
            var staging=Path.Combine(root,".staging-"+Guid.NewGuid().ToString("N")); var extension=Path.Combine(root,"ChromeExtension"); var extensionBackup=Path.Combine(root,".extension-backup-"+Guid.NewGuid().ToString("N"));
            var releasePath=Path.Combine(root,"installation.json"); var hostPath=Path.Combine(root,HostName+".json");
            // Saves the previous record and host manifest bytes, or null if absent. Restore puts
            // them back on failure, or deletes files that did not exist before.
            var oldRelease=File.Exists(releasePath)?File.ReadAllBytes(releasePath):null; var oldHost=File.Exists(hostPath)?File.ReadAllBytes(hostPath):null;
            // These flags tell the catch block which steps ran and need undoing.
            var extensionReplaced=false; var versionPublished=false; var integrationStarted=false;
            string version=null;
            try
            {
                var manifest=Extract(payload,staging,report);
                var versions=Path.Combine(root,"versions");Directory.CreateDirectory(versions);NoReparsePoints(versions);
                // The folder is named from the version plus 16 BuildId characters. If that folder
                // already exists, 8 random hex characters are appended, so an older install is
                // never overwritten.
                version=Path.Combine(versions,manifest.Version+"-"+manifest.BuildId.Substring(0,16));
                if(Directory.Exists(version)){NoReparsePoints(version);version+="-"+Guid.NewGuid().ToString("N").Substring(0,8);}
                // Moving the staged "app" folder makes its contents the version folder's top
                // level. This is why Uninstall strips the "app/" prefix.
                Directory.Move(Path.Combine(staging,"app"),version);versionPublished=true;
                if(Directory.Exists(extension))
                {
                    NoReparsePoints(extension);
                    // The old extension is kept until everything succeeds, so the catch block can
                    // move it back.
                    Directory.Move(extension,extensionBackup);
                }
                Directory.Move(Path.Combine(staging,"ChromeExtension"),extension);extensionReplaced=true;
                var release=new InstalledRelease{Version=manifest.Version,BuildId=manifest.BuildId,AppDirectory=version,InstalledUtc=DateTime.UtcNow.ToString("o")};
                if(report!=null)report(85,"Connecting Chrome and creating shortcuts");
                // Chrome native messaging host manifest: it points at the host executable inside
                // the new version folder and allows only the extension whose ID was checked in
                // Extract.
                WriteJson(hostPath,new{
                    name=HostName,description="Secure Download Agent browser connection",
                    path=Path.Combine(version,"MELVOLIN.BrowserHost.exe"),type="stdio",
                    allowed_origins=new string[]{"chrome-extension://"+ExtensionId+"/"}
                });
                WriteJson(releasePath,release);
                // From here on a failure also restores the previous record and host manifest.
                integrationStarted=true;
                File.Copy(Path.Combine(staging,"package.json"),Path.Combine(version,"package.json"));
                integration.Apply(root,release,desktopShortcut);
                // Best effort: a backup that cannot be deleted does not fail an install that has
                // already been applied.
                Cleanup(extensionBackup);
                if(report!=null)report(100,"MELVOLIN installed successfully");
                return release;
            }
            catch
            {
                // Rollback runs in reverse order. The new extension is removed before the backup
                // is moved back into its place.
                if(extensionReplaced&&Directory.Exists(extension))Directory.Delete(extension,true);
                if(Directory.Exists(extensionBackup))Directory.Move(extensionBackup,extension);
                if(integrationStarted||File.Exists(hostPath)){Restore(releasePath,oldRelease);Restore(hostPath,oldHost);}
                // Deletes the version folder only if this run created it; the random suffix
                // ensures it is not an earlier install's folder.
                if(versionPublished&&Directory.Exists(version))Directory.Delete(version,true);
                throw;
            }
            finally{Cleanup(staging);}
        }

        /// <summary>
        /// Ignores IO and access errors, so cleanup never hides the original exception or fails a
        /// finished install.
        /// </summary>
        static void Cleanup(string directory){try{if(Directory.Exists(directory))Directory.Delete(directory,true);}catch(IOException){}catch(UnauthorizedAccessException){}}
        /// <summary>
        /// A null snapshot means the file did not exist before, so the current file is deleted
        /// rather than rewritten.
        /// </summary>
        static void Restore(string path,byte[] bytes){if(bytes!=null)WriteAtomic(path,bytes);else if(File.Exists(path))File.Delete(path);}

        public void Uninstall(string root)
        {
            // Requires the installation record, so a folder without it is never swept.
            root=Path.GetFullPath(root); NoReparsePoints(root);if(!File.Exists(Path.Combine(root,"installation.json")))throw new IOException("The MELVOLIN installation record was not found.");
            // Removes the integration first, before any files are deleted.
            integration.Remove(root);
            var versions=Path.Combine(root,"versions"); var extensionFiles=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if(Directory.Exists(versions))
            {
                NoReparsePoints(versions);
                foreach(var directory in Directory.GetDirectories(versions))
                {
                    NoReparsePoints(directory);
                    var manifestFile=Path.Combine(directory,"package.json");
                    if(File.Exists(manifestFile))
                    {
                        var manifest=ReadJson<PackageManifest>(manifestFile);
                        if(manifest!=null&&manifest.Files!=null)
                        {
                            foreach(var file in manifest.Files)
                            {
                                // App paths are resolved against the version folder itself, since
                                // Install moved "app" there. Extension paths are gathered across
                                // all versions, because they share one folder under the root.
                                if(file.Path.StartsWith("app/",StringComparison.Ordinal))
                                {
                                    var target=SafeChild(directory,file.Path.Substring(4));
                                    NoReparsePoints(Path.GetDirectoryName(target));
                                    if(File.Exists(target))File.Delete(target);
                                }
                                else if(file.Path.StartsWith("ChromeExtension/",StringComparison.Ordinal)) extensionFiles.Add(file.Path);
                            }
                            // Removed only after its listed files are handled, so a failure part
                            // way leaves the list for a retry.
                            File.Delete(manifestFile);
                        }
                    }
                }
            }
            // Only files some version's manifest lists are deleted. Anything else in the extension
            // folder stays, and so does its directory.
            foreach(var relative in extensionFiles)
            {
                var target=SafeChild(root,relative);
                NoReparsePoints(Path.GetDirectoryName(target));
                if(File.Exists(target))File.Delete(target);
            }
            File.Delete(Path.Combine(root,"installation.json")); File.Delete(Path.Combine(root,HostName+".json"));
            // Prunes directories left empty, depth first, including the root itself once nothing
            // remains.
            RemoveEmptyDirectories(root);
        }

        static void RemoveEmptyDirectories(string directory)
        {
            if(!Directory.Exists(directory))return;
            // Does not descend into reparse-point children, so a linked folder's target is never
            // touched.
            foreach(var child in Directory.GetDirectories(directory))if((File.GetAttributes(child)&FileAttributes.ReparsePoint)==0)RemoveEmptyDirectories(child);
            // A directory that still holds any file, or a child that was kept, is left in place.
            if(!Directory.EnumerateFileSystemEntries(directory).Any())Directory.Delete(directory);
        }
    }
}
