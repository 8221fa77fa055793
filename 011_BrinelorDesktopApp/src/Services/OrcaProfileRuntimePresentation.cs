/*
 * Turns the exception from a failed profile operation into a localized message, choosing the text
 * key from the exception's runtime type.
 */
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Services;

internal static class OrcaProfileRuntimePresentation
{
    internal static string FormatFailure(Exception exception, IDesktopLocalizationService texts)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(texts);

        // Arms are tried top to bottom, so a subtype must come before its base:
        // FileNotFoundException before IOException, and ArgumentException (including
        // ArgumentNullException) before the catch-all.
        return exception switch
        {
            OrcaUserProfileNameConflictException conflict =>
                texts.Format("OrcaProfile.Error.NameConflict", conflict.ConflictingName),
            UnauthorizedAccessException => texts["OrcaProfile.Error.Permission"],
            FileNotFoundException => texts["OrcaProfile.Error.FileMissing"],
            System.Text.Json.JsonException => texts["OrcaProfile.Error.InvalidJson"],
            InvalidDataException or ArgumentException => texts["OrcaProfile.Error.InvalidData"],
            IOException => texts["OrcaProfile.Error.FileAccess"],
            InvalidOperationException => texts["OrcaProfile.Error.StateChanged"],
            _ => texts["OrcaProfile.Error.Unexpected"]
        };
    }
}
