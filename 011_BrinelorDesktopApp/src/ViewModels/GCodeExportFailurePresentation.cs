/*
 * Turns an exception raised during G-code export into a localized message for the user. IsExpected
 * picks out the exception families that get a specific resource key in CreateGuidanceMessage.
 * CreateDetails and Format both format through CreateDisplayMessage, which returns that guidance
 * message. CreateDetails also keeps the raw exception text beside it in a record.
 */
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

internal static class GCodeExportFailurePresentation
{
    /// <summary>
    /// Type patterns also match derived types, so a FileNotFoundException counts here as an
    /// IOException.
    /// </summary>
    internal static bool IsExpected(Exception exception)
    {
        return exception is IOException or
            UnauthorizedAccessException or
            InvalidDataException or
            ArgumentException or
            NotSupportedException or
            InvalidOperationException;
    }

    internal static GCodeExportFailureDetails CreateDetails(
        Exception exception,
        IDesktopLocalizationService texts)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(texts);

        // Throws if the localization service is null, so the null checks above run before any
        // formatting.
        var guidance = CreateGuidanceMessage(exception).Format(texts);
        var systemMessage = exception.Message;
        var combined = CreateDisplayMessage(exception).Format(texts);

        return new GCodeExportFailureDetails(guidance, systemMessage, combined);
    }

    internal static string Format(
        Exception exception,
        IDesktopLocalizationService texts)
    {
        return CreateDisplayMessage(exception).Format(texts);
    }

    internal static DesktopDisplayMessage CreateDisplayMessage(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        return CreateGuidanceMessage(exception);
    }

    private static DesktopDisplayMessage CreateGuidanceMessage(Exception exception)
    {
        // Arms are tested top to bottom, so the IOException subclasses and the disk-full guard
        // must come before the plain IOException arm. Anything unmatched gets the Unexpected
        // resource, with the exception's type name passed as a raw argument.
        return exception switch
        {
            UnauthorizedAccessException => DesktopDisplayMessage.Resource("Export.Failure.Permission"),
            FileNotFoundException => DesktopDisplayMessage.Resource("Export.Failure.SourceMissing"),
            DirectoryNotFoundException => DesktopDisplayMessage.Resource("Export.Failure.TargetMissing"),
            PathTooLongException => DesktopDisplayMessage.Resource("Export.Failure.PathTooLong"),
            IOException when IsDiskFull(exception) => DesktopDisplayMessage.Resource("Export.Failure.DiskFull"),
            IOException => DesktopDisplayMessage.Resource("Export.Failure.Write"),
            InvalidDataException => DesktopDisplayMessage.Resource("Export.Failure.Integrity"),
            ArgumentException or NotSupportedException => DesktopDisplayMessage.Resource(
                "Export.Failure.InvalidPath"),
            InvalidOperationException => DesktopDisplayMessage.Resource("Export.Failure.Unavailable"),
            _ => DesktopDisplayMessage.Resource(
                "Export.Failure.Unexpected",
                DesktopDisplayMessage.Raw(exception.GetType().Name))
        };
    }

    private static bool IsDiskFull(Exception exception)
    {
        // Keeps only the low 16 bits of the HResult; for example, 0x80070070 masks to 0x70 and
        // counts as disk full.
        var nativeError = exception.HResult & 0xFFFF;

        return nativeError is 0x27 or 0x70;
    }
}

/// <summary>
/// CombinedMessage is filled from CreateDisplayMessage, while SystemMessage keeps the unlocalized
/// exception text.
/// </summary>
public sealed record GCodeExportFailureDetails(
    string Guidance,
    string SystemMessage,
    string CombinedMessage);
