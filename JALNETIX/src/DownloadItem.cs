using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace JALNETIX
{
    /// <summary>
    /// One download. What describes it is saved with the library; Speed and StreamStatus are
    /// runtime values and are not.
    /// </summary>
    public class DownloadItem
    {
        public DownloadState State { get; set; }
        public string Url { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string Referrer { get; set; }
        public string UserAgent { get; set; }
        public bool RiskApproved { get; set; }
        public bool IsHls { get; set; }
        /// <summary>-1 while the size is unknown.</summary>
        public long Total { get; set; } = -1;
        public long Received { get; set; }
        public double ProgressFraction { get; set; }
        public double StreamDurationSeconds { get; set; }
        public string Error { get; set; }
        public string ExpectedSha256 { get; set; }
        public string Sha256 { get; set; }
        public IntegrityStatus Integrity { get; set; }
        public MalwareScanStatus Scan { get; set; }
        public string SecurityMessage { get; set; }
        /// <summary>Bytes per second, measured while the transfer runs.</summary>
        [ScriptIgnore] public long Speed { get; set; }
        [ScriptIgnore] public string StreamStatus { get; set; }
    }

    /// <summary>
    /// The saved download list and its settings.
    /// </summary>
    public class DownloadLibrary
    {
        public List<DownloadItem> Items { get; set; } = new List<DownloadItem>();
        public string Folder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        /// <summary>1 to 8, the range of the sidebar list.</summary>
        public int ParallelDownloads { get; set; } = 3;
    }
}
