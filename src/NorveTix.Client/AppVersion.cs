/*
 * Derives version strings from the assembly's informational version when one is present. Otherwise
 * it uses major.minor.build of the assembly version, or "unknown" when that is missing too.
 * ProductVersion drops any '+' metadata, while DisplayVersion may append a build label taken from
 * it. Both are recomputed on every access.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace NorveTix.Client;

internal static class AppVersion
{
    public static string ProductVersion => GetProductVersion(includeBuild: false);

    public static string DisplayVersion => GetProductVersion(includeBuild: true);

    private static string GetProductVersion(bool includeBuild)
    {
        var informationalVersion = typeof(AppVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            return FormatInformationalVersion(informationalVersion, includeBuild);
        }

        var assemblyVersion = typeof(AppVersion).Assembly.GetName().Version;
        return assemblyVersion is null
            ? "unknown"
            : $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";
    }

    private static string FormatInformationalVersion(string informationalVersion, bool includeBuild)
    {
        // Splits at the first '+' only, so "1.4.2+sha-abc.build-57" gives "1.4.2" and
        // "sha-abc.build-57". A leading '+' leaves parts[0] empty, and then the whole string is
        // used as the version.
        var parts = informationalVersion.Split('+', 2, StringSplitOptions.TrimEntries);
        var version = string.IsNullOrWhiteSpace(parts[0])
            ? informationalVersion
            : parts[0];
        if (!includeBuild || parts.Length < 2)
        {
            return version;
        }

        // Release metadata keeps the API-compatible version and build identity
        // in one assembly value. Extract only a trusted portable build item;
        // never expose arbitrary metadata or the development content hash here.
        var build = Regex.Match(
            parts[1],
            @"(?:^|[.\-])build[.\-](?<build>[A-Za-z0-9._-]+)",
            RegexOptions.IgnoreCase);
        // The pattern needs "build" at the start or after '.' or '-', then '.' or '-', then the
        // label. For "sha-abc.build-57" it captures "57", giving "1.4.2 (Build 57)"; without a
        // match, only the version is returned.
        return build.Success
            ? $"{version} (Build {build.Groups["build"].Value})"
            : version;
    }
}
