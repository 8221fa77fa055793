/*
 * Turns a desktop crash report into flat, sanitized string fields and a trimmed exception text for
 * the crash record. Fixed fields take precedence over caller context. Context keys are normalized
 * and limited in number, and every value passes through the shared sanitizer before Build returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Brinelor.Desktop.App.Services;

internal static class DesktopCrashTelemetryPayloadBuilder
{
    private const int MaximumContextFields = 16;

    public static IReadOnlyDictionary<string, string> Build(
        DesktopCrashTelemetryReport report,
        string installRoot)
    {
        // The innermost exception names the crash, so a wrapping exception reports the type of its
        // root cause.
        var baseException = report.Exception.GetBaseException();
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["source"] = report.Source,
            ["severity"] = report.Severity,
            ["fatal"] = report.IsFatal ? "true" : "false",
            ["exception_type"] = baseException.GetType().Name,
            ["message"] = baseException.Message,
            ["thread_id"] = Environment.CurrentManagedThreadId.ToString(),
            ["install_root_hash"] = SlicingTelemetryPayloadBuilder.Hash(Path.GetFullPath(installRoot)),
            ["os"] = RuntimeInformation.OSDescription,
            ["architecture"] = RuntimeInformation.ProcessArchitecture.ToString()
        };

        if (report.Context is not null)
        {
            // Entries are sorted before taking 16 so the kept subset is stable across runs. Keys
            // rejected below still use up one of the 16.
            foreach (var (rawKey, value) in report.Context
                         .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                         .Take(MaximumContextFields))
            {
                var key = NormalizeKey(rawKey);
                // Keys that normalize to empty, or that clash with a fixed field or an earlier
                // normalized key, are dropped, and the first one wins.
                if (key.Length > 0 && !values.ContainsKey(key))
                {
                    values[key] = value;
                }
            }
        }

        return values.ToDictionary(
            pair => pair.Key,
            pair => SlicingTelemetryPayloadBuilder.SanitizeValue(pair.Value),
            StringComparer.Ordinal);
    }

    public static string BuildExceptionDetail(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var detail = exception.ToString();
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            // Removes the home directory from paths in the text, ignoring case.
            detail = detail.Replace(userProfile, "<user-profile>", StringComparison.OrdinalIgnoreCase);
        }

        detail = SlicingTelemetryPayloadBuilder.SanitizeDetail(detail);
        // The text is cut to 4096 characters after sanitizing, so the limit applies to the final
        // text.
        if (detail.Length > 4096)
        {
            return detail[..4096];
        }

        return detail;
    }

    private static string NormalizeKey(string key)
    {
        // Example: " Job-ID " becomes "job_id". The key is cut to 48 characters before edge
        // underscores are trimmed, so the result can be shorter than 48.
        var normalized = new string(key.Trim().ToLowerInvariant()
            .Select(character => char.IsAsciiLetterOrDigit(character) || character == '_' ? character : '_')
            .Take(48)
            .ToArray());
        return normalized.Trim('_');
    }
}
