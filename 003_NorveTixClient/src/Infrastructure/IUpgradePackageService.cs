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
