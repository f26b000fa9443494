using System.Diagnostics.CodeAnalysis;

namespace NorveTix.Core.Models;

public sealed record CalrezoUpgradeCheckResult
{
    public CalrezoUpgradeCheckResult(
        CalrezoUpgradeStatus UpgradeStatus,
        string LatestVersion,
        Uri? DownloadUrl,
        string? Sha256,
        long? SizeBytes)
    {
        this.UpgradeStatus = UpgradeStatus;
        this.LatestVersion = LatestVersion;
        this.DownloadUrl = DownloadUrl;
        this.Sha256 = Sha256;
        this.SizeBytes = SizeBytes;
    }

    public CalrezoUpgradeStatus UpgradeStatus { get; init; }

    public string LatestVersion { get; init; }

    /// <summary>
    /// May be null even when HasUpgrade is true; nothing here enforces it.
    /// </summary>
    public Uri? DownloadUrl { get; init; }

    public string? Sha256 { get; init; }

    public long? SizeBytes { get; init; }

    /// <summary>
    /// Only Beta and Stable count as an upgrade; every other status, including undefined enum
    /// values, reports none.
    /// </summary>
    public bool HasUpgrade => UpgradeStatus is CalrezoUpgradeStatus.Beta or CalrezoUpgradeStatus.Stable;
}
