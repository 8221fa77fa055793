using System.Text.Json;
using PriraFen.Core.Printers.Wpcp;

namespace Brinelor.Desktop.App.Services;

/// <summary>The diagnostic text a user can copy for one printer fault.</summary>
internal static class PrinterFaultDiagnosticBundle
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// The fault event as the printer reported it, with the app version and the resolution the
    /// user marked (null when never marked), as indented JSON.
    /// </summary>
    internal static string BuildJson(
        WpcpV2FaultEvent fault,
        string? appVersion,
        PrinterFaultResolutionState? printerState)
    {
        ArgumentNullException.ThrowIfNull(fault);
        return JsonSerializer.Serialize(
            new
            {
                appVersion,
                resolution = printerState?.ToString(),
                fault = new
                {
                    fault.EventId,
                    fault.JournalCursor,
                    fault.Lifecycle,
                    fault.Severity,
                    fault.Code,
                    fault.Category,
                    fault.Component,
                    fault.Recoverability,
                    fault.HelpId,
                    fault.Origin,
                    fault.OriginBootId,
                    fault.OriginEventSequence,
                    fault.Context,
                    fault.Presentation
                }
            },
            Options);
    }
}
