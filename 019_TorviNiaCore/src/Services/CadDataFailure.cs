/*
 * Classifies exceptions as bad data or as broader record failures, and formats a diagnostic line
 * that echoes only messages shaped like error codes.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Services;

public static class CadDataFailure
{
    public static bool IsInvalidData(Exception error)
        => error is InvalidDataException or JsonException or KeyNotFoundException or FormatException or OverflowException;

    public static bool IsRecordFailure(Exception error)
        => IsInvalidData(error) || error is IOException or InvalidOperationException or ArgumentException;

    // Stacks are useful diagnostics, but a malformed project may have supplied the message.
    public static string Diagnostic(Exception error)
    {
        // The message must be 3 to 96 uppercase letters, digits or underscores, starting with a
        // letter; STALE_BASELINE passes, while any text with spaces becomes the fallback.
        string code=Regex.IsMatch(error.Message,"^[A-Z][A-Z0-9_]{2,95}$")?error.Message:"DATA_OR_TRANSPORT_FAILURE";
        return $"type={error.GetType().Name} code={code} stack={error.StackTrace}";
    }
}
