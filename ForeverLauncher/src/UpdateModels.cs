using System;

namespace ForeverLauncher {
/// <summary>
/// Thrown for expected updater failures that carry a stable machine-readable code.
/// </summary>
public sealed class UpdateException : Exception
{
    /// <summary>Gets the stable reason identifier; distinct from the human-readable message.</summary>
    public string Code { get; private set; }

    /// <summary>Creates an updater failure with a stable code and user-facing message.</summary>
    public UpdateException(string code, string message) : base(message) { Code = code; }
}

/// <summary>
/// Details of an available update; setters are internal, so only this assembly fills them in.
/// </summary>
public sealed class UpdateMetadata
{
    public Version Version { get; internal set; }
    public Uri DownloadUri { get; internal set; }
    public long Bytes { get; internal set; }
    public string Sha256 { get; internal set; }
    public string Kind { get; internal set; }
    /// <summary>
    /// The version the update was compared against when the check ran.
    /// </summary>
    public Version ComparedToVersion { get; internal set; }
}

/// <summary>
/// Observable outcome of checking the configured update source; not a lifecycle resource.
/// </summary>
public sealed class UpdateCheckResult
{
    public UpdateState State { get; internal set; }
    public UpdateMetadata Metadata { get; internal set; }
    public string Message { get; internal set; }
}

/// <summary>
/// Download progress snapshot; setters are internal, so consumers only read it.
/// </summary>
public sealed class UpdateProgress
{
    public long DownloadedBytes { get; internal set; }
    public long TotalBytes { get; internal set; }
    /// <summary>
    /// DownloadedBytes * 100 must stay within long range for the result to be meaningful.
    /// </summary>
    public int Percent {
        // Integer percent, truncated and capped at 100. Zero total yields 0 rather than dividing
        // by zero, and a download that overshoots its total still reads 100. Example: 512 of 2048
        // bytes gives 51200 / 2048 = 25.
        get { return TotalBytes == 0 ? 0 : (int)Math.Min(100L, (DownloadedBytes * 100L) / TotalBytes); }
    }
}

/// <summary>
/// Snapshot of verified publisher facts.
/// </summary>
public sealed class PublisherVerification
{
    /// <summary>
    /// Each flag records a separate verification outcome; none implies another.
    /// </summary>
    public string CertificateSha256 { get; internal set; }
    public bool PubliclyTrusted { get; internal set; }
    public bool WindowsTrusted { get; internal set; }
    public bool CmsSignatureVerified { get; internal set; }
    public bool AuthenticodeDigestVerified { get; internal set; }
}

/// <summary>
/// Owns a verified installer file after update verification.
/// </summary>
public sealed class PreparedUpdate
{
    public string Path { get; internal set; }
    public UpdateMetadata Metadata { get; internal set; }
    public PublisherVerification Publisher { get; internal set; }
}

/// <summary>
/// Describes the exact verified artifact to hand to the installer handoff boundary.
/// </summary>
public sealed class UpdateApplyPlan
{
    public string InstallerPath { get; internal set; }
    public string InstallArguments { get; internal set; }
    public Version Version { get; internal set; }
    public string Sha256 { get; internal set; }
    public long Bytes { get; internal set; }
}
}
