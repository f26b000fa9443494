using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NorveTix.Core.Models;

namespace NorveTix.Client.Infrastructure;

/// <summary>
/// Downloads the installer into a NorveTix folder under the temp path and keeps it only when its
/// size, SHA-256 and Authenticode signer (the publisher as the subject's CN) all check out.
/// </summary>
internal sealed class UpgradePackageService(HttpClient httpClient, IAuthenticodeVerifier verifier, string publisher) : IUpgradePackageService
{
    public async Task<VerifiedUpgradePackage> DownloadAndVerifyAsync(CalrezoUpgradeCheckResult release, IProgress<UpgradePackageProgress> progress, CancellationToken cancellationToken)
    {
        // Both https and an expected hash are required before anything is written to disk.
        if (release.DownloadUrl is not { Scheme: "https" } url || string.IsNullOrWhiteSpace(release.Sha256))
            throw new InvalidDataException("The upgrade offers no https download with a SHA-256.");
        var folder = Path.Combine(Path.GetTempPath(), "NorveTix");
        Directory.CreateDirectory(folder);
        // A fresh random name per download means CreateNew below never meets an existing file. The
        // URL's extension is kept so the shell can launch the file by type, and .exe is used when
        // there is none.
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + (Path.GetExtension(url.AbsolutePath) is { Length: > 0 } extension ? extension : ".exe"));
        try
        {
            string sha256;
            long size = 0;
            using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // The release's stated size is preferred over Content-Length for progress. Total
                // is null when neither is known, so progress then has no end value.
                var total = release.SizeBytes ?? response.Content.Headers.ContentLength;
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                int read;
                // Each chunk is hashed in the same pass that writes it, so the download is read
                // only once.
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, read);
                    size += read;
                    progress.Report(new UpgradePackageProgress(size, total));
                }
                sha256 = Convert.ToHexStringLower(hash.GetHashAndReset());
            }
            // The using block has closed the file by this point. Size and hash are therefore
            // checked against the complete file on disk, before Authenticode reads it.
            if (release.SizeBytes is { } expected && expected != size)
                throw new InvalidDataException($"The package has {size} bytes, not {expected}.");
            // The release hash is compared without regard to case, so an uppercase hex value still
            // matches this lowercase one.
            if (!string.Equals(sha256, release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The package's SHA-256 does not match the release.");
            var signature = verifier.Verify(path);
            // A trusted signature from a different publisher is rejected as well.
            if (!signature.IsTrusted || !IsPublisher(signature.SignerSubject))
                throw new InvalidDataException($"The package is not signed by {publisher}: {signature.Error ?? signature.SignerSubject}");
            return new VerifiedUpgradePackage(path, release.LatestVersion, sha256, size);
        }
        catch
        {
            // Any failure, cancellation included, deletes the partial or rejected file before
            // rethrowing.
            Delete(path);
            throw;
        }
    }

    /// <summary>
    /// The file is hashed again and held open against writes while the installer starts, since
    /// it sat on disk after verification.
    /// </summary>
    public bool TryLaunchInstaller(VerifiedUpgradePackage package, out string error)
    {
        try
        {
            // FileShare.Read lets the shell open the installer while writers stay blocked. This
            // stream closes only after Process.Start has returned.
            using var file = new FileStream(package.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(file)), package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                error = "The downloaded package changed after it was verified.";
                return false;
            }
            // A null result from Start is not treated as failure; only an exception counts as a
            // failed launch.
            Process.Start(new ProcessStartInfo(package.FilePath) { UseShellExecute = true })?.Dispose();
            error = "";
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            error = exception.Message;
            return false;
        }
    }

    public void DeletePackage(VerifiedUpgradePackage package) => Delete(package.FilePath);

    private bool IsPublisher(string? subject) =>
        subject is not null && new X500DistinguishedName(subject).EnumerateRelativeDistinguishedNames().Any(name =>
            !name.HasMultipleElements && name.GetSingleElementType().Value == "2.5.4.3" && name.GetSingleElementValue() == publisher);

    /// <summary>
    /// Best effort. A file that cannot be deleted is logged, never thrown, so the exception being
    /// rethrown by the caller is not replaced. A missing file is not an error.
    /// </summary>
    private static void Delete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ClientDiagnosticLog.Write("upgrade.package.delete.fail", ClientDiagnosticLog.ExceptionSummary(exception));
        }
    }
}
