/*
 * Turns one slicing attempt report into a flat string-to-string telemetry payload, plus a bounded
 * failure-detail text. Build takes most fields from the slice result and falls back to a
 * SlicingJobException when the result is null, then runs every value through SanitizeValue.
 * SanitizeValue and SanitizeDetail share two generated regexes that redact keyword-tagged secrets
 * and local paths. The model path, user id, install root and diagnostic directory are sent as
 * lowercase hex SHA-256 hashes rather than raw text.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Services;

internal static partial class SlicingTelemetryPayloadBuilder
{
    public static IReadOnlyDictionary<string, string> Build(SlicingTelemetryReport report, string installRoot)
    {
        var result = report.Result;
        // Codes are de-duplicated ordinally, keeping first-seen order, and comma-joined; with no
        // result this stays empty.
        var issueCodes = result is null
            ? string.Empty
            : string.Join(',', result.Issues.Select(issue => issue.Code).Distinct(StringComparer.Ordinal));
        // A present result wins over the exception: only error-severity issues are joined with " |
        // ", using technical details when set and the message otherwise.
        var failureSummary = result is null
            ? report.Exception?.Message ?? string.Empty
            : string.Join(" | ", result.Issues.Where(issue => issue.Severity == SliceIssueSeverity.Error)
                .Select(issue => issue.TechnicalDetails ?? issue.Message));
        // A SlicingJobException carries the job id and diagnostic directory when slicing threw
        // before producing a result.
        var diagnosticDirectory = result?.DiagnosticDirectory ?? (report.Exception as SlicingJobException)?.DiagnosticDirectory ?? string.Empty;
        var jobId = result?.JobId ?? (report.Exception as SlicingJobException)?.JobId ?? string.Empty;

        // GetBaseException takes the innermost exception's type name; otherwise the first error
        // issue's code is used.
        var failureType = report.Exception?.GetBaseException().GetType().Name
            ?? result?.Issues.FirstOrDefault(issue => issue.Severity == SliceIssueSeverity.Error)?.Code
            ?? string.Empty;
        // Comparing full paths against this default location, case-insensitively, decides
        // install_mode.
        var desktopRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brinelor Desktop Global");
        // Flags become "true"/"false" and numbers use invariant culture. Duration is clamped at 0
        // and truncated, so 1234.9 ms gives "1234". model_bytes is "0" when the file is missing. A
        // blank user id leaves user_id_hash null, which SanitizeValue turns into an empty string.
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["attempt_id"] = report.AttemptId,
            ["job_id"] = jobId,
            ["stage"] = report.Stage,
            ["duration_ms"] = ((long)Math.Max(0, report.Duration.TotalMilliseconds)).ToString(CultureInfo.InvariantCulture),
            ["engine"] = "Orca",
            ["runtime_id"] = report.EngineRuntimeId,
            ["runtime_version"] = report.EngineVersion,
            ["profile_pack_id"] = report.ProfilePackId,
            ["printer"] = report.PrinterDisplayName,
            ["printer_profile"] = report.PrinterProfileId ?? string.Empty,
            ["material_profile"] = report.MaterialProfileId,
            ["quality_profile"] = report.QualityProfileId,
            ["model_name_hash"] = Hash(report.SourceModelPath),
            ["model_extension"] = Path.GetExtension(report.SourceModelPath).ToLowerInvariant(),
            ["model_bytes"] = (File.Exists(report.SourceModelPath) ? new FileInfo(report.SourceModelPath).Length : 0L).ToString(CultureInfo.InvariantCulture),
            ["model_sha256"] = result?.ArtifactManifest?.ModelSha256 ?? string.Empty,
            ["object_count"] = report.ObjectCount.ToString(CultureInfo.InvariantCulture),
            ["settings_count"] = report.SettingsCount.ToString(CultureInfo.InvariantCulture),
            ["settings_sha256"] = report.SettingsSha256,
            ["support_enabled"] = report.SupportEnabled ? "true" : "false",
            ["brim_enabled"] = report.BrimEnabled ? "true" : "false",
            ["authenticated"] = report.IsAuthenticated ? "true" : "false",
            ["user_id_hash"] = string.IsNullOrWhiteSpace(report.UserId) ? null : Hash(report.UserId),
            ["install_drive"] = GetInstallVolumeClass(installRoot),
            ["install_mode"] = Path.GetFullPath(installRoot).Equals(Path.GetFullPath(desktopRoot), StringComparison.OrdinalIgnoreCase) ? "default" : "custom",
            ["install_root_hash"] = Hash(Path.GetFullPath(installRoot)),
            ["os"] = RuntimeInformation.OSDescription,
            ["architecture"] = RuntimeInformation.ProcessArchitecture.ToString(),
            ["success"] = result?.CanSendToPrinter == true ? "true" : "false",
            ["exit_code"] = result?.Process.ExitCode.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            ["gcode_bytes"] = result?.Summary?.FileSizeBytes.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            ["layers"] = result?.Summary?.LayerCount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            ["print_time_seconds"] = result?.Summary?.EstimatedPrintTimeSeconds?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty,
            ["filament_mm"] = result?.Summary?.FilamentUsedMillimeters?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty,
            ["issue_count"] = result?.Issues.Count.ToString(CultureInfo.InvariantCulture) ?? "0",
            ["issue_codes"] = issueCodes,
            ["failure_type"] = failureType,
            ["failure_summary"] = failureSummary,
            ["diagnostic_id"] = string.IsNullOrWhiteSpace(diagnosticDirectory) ? string.Empty : Hash(diagnosticDirectory)
        };

        // Every value is capped at 128 characters here; the 64-character hashes fit untouched.
        return values.ToDictionary(pair => pair.Key, pair => SanitizeValue(pair.Value), StringComparer.Ordinal);
    }

    public static string BuildFailureDetail(SlicingTelemetryReport report)
    {
        // The full exception text, stack included, is preferred. Otherwise one "Code: detail" line
        // is written per error issue, and the text is empty when there is neither.
        var raw = report.Exception?.ToString() ?? string.Join(
            Environment.NewLine,
            report.Result?.Issues.Where(issue => issue.Severity == SliceIssueSeverity.Error)
                .Select(issue => issue.Code + ": " + (issue.TechnicalDetails ?? issue.Message))
                ?? Array.Empty<string>());
        raw = SensitivePathRegex().Replace(raw, "<local-path>");
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            // Any remaining mention of the profile folder is masked after the path regex has run.
            raw = raw.Replace(userProfile, "<user-profile>", StringComparison.OrdinalIgnoreCase);
        }

        // The result is capped at 4096 characters.
        return raw.Length <= 4096 ? raw : raw[..4096];
    }

    public static string SanitizeValue(string value)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        // "$1" keeps the matched keyword, so "api-key: abc" becomes "api-key=<redacted>".
        var sanitized = SensitiveSecretRegex().Replace(trimmed, "$1=<redacted>");
        sanitized = SensitivePathRegex().Replace(sanitized, "<local-path>");
        // Splitting on a null separator splits on any whitespace, so newlines and runs of spaces
        // collapse to a single space.
        sanitized = string.Join(" ", sanitized.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return sanitized.Length <= 128 ? sanitized : sanitized[..128];
    }

    public static string SanitizeDetail(string value)
    {
        // Same redaction as SanitizeValue, but whitespace is kept and there is no length cap.
        var sanitized = SensitiveSecretRegex().Replace((value?.Trim() ?? string.Empty), "$1=<redacted>");
        return SensitivePathRegex().Replace(sanitized, "<local-path>");
    }

    public static string Hash(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string GetInstallVolumeClass(string installRoot)
    {
        // "C:\Apps" has root "C:\" and yields "C:"; a UNC root gives "network"; a relative path
        // has an empty root and gives "unknown".
        var root = Path.GetPathRoot(installRoot);
        if (string.IsNullOrWhiteSpace(root)) return "unknown";
        if (root.StartsWith("\\\\", StringComparison.Ordinal)) return "network";
        return root.TrimEnd('\\', '/');
    }

    /// <summary>
    /// A match starts at a drive prefix or at \\server\share and runs to the end of the line or a
    /// '|', so entries joined with " | " are masked separately.
    /// </summary>
    [GeneratedRegex(@"(?i)(?:[a-z]:\\|\\\\[^\\\r\n]+\\[^\\\r\n]+\\?)[^\r\n|]+", RegexOptions.CultureInvariant)]
    private static partial Regex SensitivePathRegex();

    /// <summary>
    /// The keyword must be a whole word followed by ':' or '=' or whitespace; the value ends at
    /// whitespace, a comma or a semicolon.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(authorization|bearer|token|password|api[_-]?key|access[_-]?code)\b(?:\s*[:=]\s*|\s+)[^\s,;]+", RegexOptions.CultureInvariant)]
    private static partial Regex SensitiveSecretRegex();
}
