/*
 * States and results that downloads, hash checks and malware scans can report.
 */
namespace JALNETIX
{
    public enum DownloadState { Queued, Downloading, Paused, Completed, Failed, Checking }
    public enum IntegrityStatus { NotProvided, Checking, Verified, Mismatch, Error }
    public enum MalwareScanStatus { NotScanned, Scanning, NoThreatsDetected, ThreatDetected, Unavailable, ThreatOrError }
}
