using System.Diagnostics.CodeAnalysis;

namespace NorveTix.Core.Models;

/// <param name="DownloadUrl">May be null even when HasUpgrade is true; nothing here enforces it.</param>
public sealed record CalrezoUpgradeCheckResult(
    CalrezoUpgradeStatus UpgradeStatus,
    string LatestVersion,
    Uri? DownloadUrl,
    string? Sha256,
    long? SizeBytes)
{
    /// <summary>
    /// Only Beta and Stable count as an upgrade; every other status, including undefined enum
    /// values, reports none.
    /// </summary>
    public bool HasUpgrade => UpgradeStatus is CalrezoUpgradeStatus.Beta or CalrezoUpgradeStatus.Stable;
}
