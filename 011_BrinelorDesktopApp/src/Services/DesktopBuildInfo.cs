/*
 * Reads the version, build number and distribution id from AssemblyMetadata attributes on this
 * assembly, with fallbacks when they are missing, and builds display strings from them.
 */
using System.Reflection;
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.App.Services;

internal static class DesktopBuildInfo
{
    private const string AppVersionMetadataKey = "Brinelor.AppVersionPrefix";
    private const string BuildNumberMetadataKey = "Brinelor.BuildNumber";
    private static readonly Assembly AppAssembly = typeof(DesktopBuildInfo).Assembly;
    /// <summary>
    /// Evaluated on every access. Only an exact, case-sensitive "internal" counts.
    /// </summary>
    public static bool IsInternalDistribution =>
        ReadMetadata(AppAssembly, "Brinelor.DistributionId") == "internal";

    /// <summary>
    /// AppVersion and BuildNumber are computed once, when the type is initialized.
    /// </summary>
    public static string AppVersion { get; } = ReadAppVersion(AppAssembly);
    public static int BuildNumber { get; } = ReadBuildNumber(AppAssembly);
    public static string DisplayVersionText => FormatVersion(AppVersion, BuildNumber);
    /// <summary>
    /// Joins the raw version and build with a dot, bypassing FormatVersion.
    /// </summary>
    public static string ProductTitle => $"brinelor desktop {AppVersion}.{BuildNumber} 公测版";

    internal static string FormatVersion(string appVersion, int buildNumber) =>
        DesktopVersionDisplayFormatter.Format(appVersion, buildNumber);

    private static string ReadAppVersion(Assembly assembly)
    {
        var configured = ReadMetadata(assembly, AppVersionMetadataKey);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }

        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    private static int ReadBuildNumber(Assembly assembly)
    {
        // A missing, non-numeric, zero or negative value becomes 1. For example, "0" gives 1 and
        // "57" gives 57.
        return int.TryParse(ReadMetadata(assembly, BuildNumberMetadataKey), out var buildNumber) && buildNumber > 0
            ? buildNumber
            : 1;
    }

    private static string? ReadMetadata(
        Assembly assembly,
        string key)
    {
        // The first attribute whose key matches case-sensitively wins. Null means the key is
        // absent.
        return assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal))
            ?.Value;
    }
}
