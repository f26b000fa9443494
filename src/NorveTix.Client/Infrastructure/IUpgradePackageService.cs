using NorveTix.Core.Models;

namespace NorveTix.Client.Infrastructure;

public interface IUpgradePackageService
{
    /// <summary>
    /// Download and verification are one call, so no unverified package is ever handed back.
    /// </summary>
    Task<VerifiedUpgradePackage> DownloadAndVerifyAsync(
        CalrezoUpgradeCheckResult release,
        IProgress<UpgradePackageProgress> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Failure comes back through error rather than an exception, and only a VerifiedUpgradePackage
    /// can be launched.
    /// </summary>
    bool TryLaunchInstaller(VerifiedUpgradePackage package, out string error);

    void DeletePackage(VerifiedUpgradePackage package);
}

/// <summary>
/// A downloaded installer whose size, SHA-256 and publisher were checked.
/// </summary>
public sealed record VerifiedUpgradePackage(string FilePath, string Version, string Sha256, long SizeBytes);

/// <summary>
/// TotalBytes is null when the size is not known.
/// </summary>
public sealed record UpgradePackageProgress(long BytesReceived, long? TotalBytes);
