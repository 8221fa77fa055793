/*
 * Loads a licence text embedded as a manifest resource, extracts three values and passes them once
 * to Licensing.SetLicense. StatusMessage records the outcome of the last attempt for display. The
 * text is read either as three non-empty lines or as a SetLicense call whose first three quoted
 * literals supply the values.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Telrabex.SharpEngine;

namespace Brinelor.Desktop.App.Services;

internal static class DesktopTelrabexLicenseService
{
    /// <summary>
    /// Set only after SetLicense succeeds. Later calls then return true without reading the
    /// resource again.
    /// </summary>
    public static bool IsConfigured { get; private set; }
    public static string StatusMessage { get; private set; } = "许可证未加载";

    public static bool TryActivate(Assembly? hostAssembly = null)
    {
        if (IsConfigured)
        {
            return true;
        }

        try
        {
            // The explicit host assembly is tried first, then the entry assembly, then this one.
            var assembly = hostAssembly ?? Assembly.GetEntryAssembly() ?? typeof(DesktopTelrabexLicenseService).Assembly;
            using var stream = assembly.GetManifestResourceStream("telrabex-license.txt");
            if (stream is null)
            {
                StatusMessage = "未注入本地许可证，使用软件预览";
                return false;
            }

            using var reader = new StreamReader(stream);
            var (licenseKey, developerLicense, sharpEngineLicense) = ParseLicenseArguments(reader.ReadToEnd());
            if (string.IsNullOrWhiteSpace(licenseKey) ||
                string.IsNullOrWhiteSpace(developerLicense) ||
                string.IsNullOrWhiteSpace(sharpEngineLicense))
            {
                StatusMessage = "许可证文件格式无效，使用软件预览";
                return false;
            }
            // Only a second value ending in "DeveloperLicense" is accepted. The comparison is
            // ordinal.
            if (!developerLicense.EndsWith("DeveloperLicense", StringComparison.Ordinal))
            {
                StatusMessage = "未注入正式开发许可证，使用软件预览";
                return false;
            }

            Licensing.SetLicense(licenseKey, developerLicense, sharpEngineLicense);
            IsConfigured = true;
            StatusMessage = "正式开发许可证已配置";
            return true;
        }
        catch (Exception exception)
        {
            // Only the exception type name is kept in the status.
            StatusMessage = "许可证激活失败：" + exception.GetType().Name;
            return false;
        }
    }

    private static (string? LacKey, string? DevKey, string? Other) ParseLicenseArguments(string licenseText)
    {
        var simpleArguments = licenseText
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToArray();
        // Exactly three trimmed non-empty lines, with no "SetLicense" anywhere, are taken in
        // order. Four lines fall through to the marker search.
        if (simpleArguments.Length == 3 &&
            !licenseText.Contains("SetLicense", StringComparison.Ordinal))
        {
            return (simpleArguments[0], simpleArguments[1], simpleArguments[2]);
        }

        const string marker = "SetLicense";
        var markerStart = licenseText.IndexOf(marker, StringComparison.Ordinal);
        if (markerStart < 0)
        {
            return (null, null, null);
        }

        // Quoted literals are searched only from the first "SetLicense" onward.
        var callText = licenseText[markerStart..];
        // The pattern matches double-quoted literals with backslash escapes, so an escaped quote
        // does not end a value.
        var matches = Regex.Matches(
            callText,
            "\"(?<value>(?:\\\\.|[^\"\\\\])*)\"");
        // The first three literals are unescaped and used, and any extras are ignored. Fewer than
        // three yields all nulls, which TryActivate rejects.
        if (matches.Count >= 3)
        {
            return (
                Regex.Unescape(matches[0].Groups["value"].Value),
                Regex.Unescape(matches[1].Groups["value"].Value),
                Regex.Unescape(matches[2].Groups["value"].Value));
        }

        return (null, null, null);
    }
}
