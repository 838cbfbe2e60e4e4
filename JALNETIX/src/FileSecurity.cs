/*
 * Gives the warnings shown before a download, runs the checks after it and turns the results into
 * UI text and an open permission. Check runs on a pool thread through
 * DownloadManager.RecheckSecurityAsync. It sets the item to Checking, hashes the file, compares
 * the hash with any expected value, runs Defender through Scan and finally marks the item
 * Completed. Summary and CanOpen only read the fields that Check leaves behind.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace JALNETIX
{
    /// <summary>
    /// The warnings before a download, the checks after it and what they allow.
    /// </summary>
    public static class FileSecurity
    {
        /// <summary>
        /// Compared with the lowercased extension, so "SETUP.EXE" matches ".exe".
        /// </summary>
        static readonly string[] programTypes = { ".exe", ".msi", ".msix", ".appx", ".bat", ".cmd", ".com", ".scr", ".pif", ".cpl", ".dll", ".hta", ".jar", ".js", ".jse", ".vbs", ".vbe", ".wsf", ".ps1", ".reg", ".lnk" };

        /// <summary>
        /// One sentence for each warning, or "" when there are none.
        /// </summary>
        public static string LinkWarnings(string url, string fileName)
        {
            var warnings = new List<string>();
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) warnings.Add("This link uses plain HTTP, so the file can be changed on its way to you.");
            // The double-extension test sits inside the program branch, so "report.tar.gz" gets no
            // warning, while "invoice.pdf.exe" gets two: one for the program type and one for the
            // extension ".pdf" hidden in "invoice.pdf".
            string type = Path.GetExtension(fileName).ToLowerInvariant();
            if (programTypes.Contains(type))
            {
                warnings.Add("This is a program or script file (" + type + "), which can change your computer when it is opened.");
                // "invoice.pdf.exe" shows as a PDF where extensions are hidden.
                if (Path.GetExtension(Path.GetFileNameWithoutExtension(fileName)).Length > 1) warnings.Add("The name " + fileName + " has two extensions, which can hide its real type.");
            }
            // The sentences are joined with spaces, so an empty list gives "" and callers test for
            // warnings with Length > 0.
            return string.Join(" ", warnings);
        }

        /// <summary>
        /// The SECURITY column's text: a failed check first, then what was verified and scanned.
        /// </summary>
        public static string Summary(DownloadItem item)
        {
            if (item.State == DownloadState.Checking) return "Checking…";
            // Queued, Paused and Downloading items have not been checked yet and show "Checked
            // after download".
            if (item.State != DownloadState.Completed) return item.State == DownloadState.Failed ? "Not checked" : "Checked after download";
            if (item.Integrity == IntegrityStatus.Mismatch) return "SHA-256 mismatch";
            if (item.Scan == MalwareScanStatus.ThreatDetected) return "Threat detected";
            if (item.Scan == MalwareScanStatus.ThreatOrError) return "Defender: threat or error";
            string scan = item.Scan == MalwareScanStatus.NoThreatsDetected ? "No threats found" : "Not scanned";
            // The order sets precedence, so a mismatch hides a threat. For example, Verified with
            // NoThreatsDetected gives "SHA-256 verified · No threats found", and NotProvided with
            // Unavailable gives "Not scanned".
            return item.Integrity == IntegrityStatus.Verified ? "SHA-256 verified · " + scan : item.Integrity == IntegrityStatus.Error ? "SHA-256 unreadable · " + scan : scan;
        }

        /// <summary>
        /// A file still opens when its hash couldn't be read (Error), when no hash was given or
        /// when Defender was unavailable. Checks that are still running block it.
        /// </summary>
        public static bool CanOpen(DownloadItem item) =>
            item.State == DownloadState.Completed && item.Integrity != IntegrityStatus.Mismatch && item.Integrity != IntegrityStatus.Checking &&
            item.Scan != MalwareScanStatus.ThreatDetected && item.Scan != MalwareScanStatus.ThreatOrError && item.Scan != MalwareScanStatus.Scanning;

        /// <summary>
        /// Hashes the file, compares it with the expected SHA-256 when there is one, has Defender
        /// scan it, and leaves the item Completed.
        /// </summary>
        internal static void Check(DownloadItem item)
        {
            // The Checking statuses are set before any work, so the grid shows "Checking…" and
            // CanOpen refuses the file while the hash and the scan run.
            item.State = DownloadState.Checking;
            bool expected = !string.IsNullOrEmpty(item.ExpectedSha256);
            item.Integrity = expected ? IntegrityStatus.Checking : IntegrityStatus.NotProvided;
            item.Scan = MalwareScanStatus.Scanning;
            string integrity = "";
            try
            {
                // BitConverter writes "AB-12-…"; without the dashes and in lowercase this gives 64
                // hex characters, matching the stored lowercase expected value.
                using (var stream = File.OpenRead(item.FilePath))
                using (var sha = SHA256.Create()) item.Sha256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (expected)
                {
                    bool same = string.Equals(item.Sha256, item.ExpectedSha256, StringComparison.OrdinalIgnoreCase);
                    item.Integrity = same ? IntegrityStatus.Verified : IntegrityStatus.Mismatch;
                    integrity = same ? "The SHA-256 matches the expected value. " : "The SHA-256 does not match the expected value, so the file may be damaged or altered. ";
                }
            }
            catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException)
            {
                item.Sha256 = null;
                // Without an expected value Integrity stays NotProvided, and only Sha256 is
                // cleared. The scan below still runs, and exception types other than these two go
                // to the caller.
                if (expected) item.Integrity = IntegrityStatus.Error;
                integrity = "The file could not be read: " + failure.Message + " ";
            }
            // The state becomes Completed even when reading failed, so Summary shows the result
            // that was recorded.
            item.SecurityMessage = integrity + Scan(item);
            item.State = DownloadState.Completed;
        }

        /// <summary>
        /// Defender's command-line scanner: exit 0 is clean, and exit 2 is a threat or an error.
        /// </summary>
        static string Scan(DownloadItem item)
        {
            // If ProgramFiles is unset the path becomes relative, File.Exists fails and the scan
            // counts as unavailable.
            string scanner = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? "", "Windows Defender", "MpCmdRun.exe");
            try
            {
                if (File.Exists(scanner))
                {
                    var start = new ProcessStartInfo(scanner, "-Scan -ScanType 3 -File \"" + item.FilePath + "\" -DisableRemediation") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                    using (var process = Process.Start(start))
                    {
                        // All of stdout is read before WaitForExit, so the scanner can't stall on
                        // a full output pipe.
                        string output = process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                        if (process.ExitCode == 0) { item.Scan = MalwareScanStatus.NoThreatsDetected; return "Microsoft Defender found no threats."; }
                        // Any non-zero exit, not just 2, reaches this point. A "Threat : name"
                        // line in the output makes the item ThreatDetected with that name; without
                        // such a line the item becomes ThreatOrError.
                        var threat = Regex.Match(output, @"^\s*Threat\s*:\s*(.+?)\s*$", RegexOptions.Multiline);
                        if (threat.Success) { item.Scan = MalwareScanStatus.ThreatDetected; return "Microsoft Defender found a threat: " + threat.Groups[1].Value + ". Do not open this file."; }
                        item.Scan = MalwareScanStatus.ThreatOrError;
                        return "Microsoft Defender reported a threat or a scan error (exit code " + process.ExitCode + "), so the file is blocked.";
                    }
                }
            }
            // A scanner that can't be started counts as missing.
            catch (Win32Exception) { }
            // This is reached when the scanner is missing or fails to start.
            item.Scan = MalwareScanStatus.Unavailable;
            return "Microsoft Defender is not available, so the file was not scanned.";
        }
    }
}
