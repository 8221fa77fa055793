using System.Globalization;
using System.Text.Json;

namespace PriraFen.Core.Printers.Wpcp;

/// <summary>
/// Help shown for one printer fault: what happened, what to do, how to verify it and what not to
/// do; RecommendService asks the user to contact service.
/// </summary>
public sealed record PrinterFaultHelp(
    string Title,
    string Summary,
    IReadOnlyList<string> Steps,
    string Verification,
    string ProhibitedAction,
    bool RecommendService);

/// <summary>
/// Shared presentation rules for a structured printer fault. Help texts are looked up by the fault's
/// help id (e.g. "fault.motion.homing.x_failed.Title").
/// </summary>
public static class PrinterFaultPresentation
{
    public static PrinterFaultHelp Resolve(WpcpV2FaultEvent fault, CultureInfo? culture = null)
    {
        ArgumentNullException.ThrowIfNull(fault);
        var key = fault.HelpId;
        return new PrinterFaultHelp(
            FaultPresentationText.Get(key + ".Title", culture),
            FaultPresentationText.Get(key + ".Summary", culture),
            [
                FaultPresentationText.Get(key + ".Step1", culture),
                FaultPresentationText.Get(key + ".Step2", culture),
                FaultPresentationText.Get(key + ".Step3", culture),
            ],
            FaultPresentationText.Get(key + ".Verification", culture),
            FaultPresentationText.Get(key + ".Prohibited", culture),
            RecommendService: string.Equals(fault.Recoverability, "service_required", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The occurrence count the printer reports in the context's "repeat_count"; 1 when it reports
    /// none, 0 without a fault.
    /// </summary>
    public static int RepeatCount(WpcpV2FaultEvent? fault)
    {
        if (fault is null) return 0;
        return fault.Context.ValueKind == JsonValueKind.Object &&
               fault.Context.TryGetProperty("repeat_count", out var count) &&
               count.ValueKind == JsonValueKind.Number &&
               count.TryGetInt32(out var value) && value >= 0
            ? value
            : 1;
    }

    /// <summary>
    /// Faults in the "internal" category, or with an "internal." help id, are printer diagnostics
    /// that the user is not shown.
    /// </summary>
    public static bool IsInternalDiagnostic(WpcpV2FaultEvent? fault) =>
        fault is not null &&
        (string.Equals(fault.Category, "internal", StringComparison.OrdinalIgnoreCase) ||
         fault.HelpId.StartsWith("internal.", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An internal diagnostic about the link between the printer's boards.
    /// </summary>
    public static bool IsInternalCommunicationDiagnostic(WpcpV2FaultEvent? fault) =>
        IsInternalDiagnostic(fault) &&
        (string.Equals(fault!.Component, "communication", StringComparison.OrdinalIgnoreCase) ||
         fault.Code.Contains(".COMM", StringComparison.OrdinalIgnoreCase));

    public static bool IsUserVisibleFault(WpcpV2FaultEvent? fault) =>
        fault is not null && !IsInternalDiagnostic(fault);

    /// <summary>
    /// Critical faults and faults that need service lock the printer's controls.
    /// </summary>
    public static bool RequiresProtection(WpcpV2FaultEvent? fault) =>
        fault is not null &&
        (string.Equals(fault.Severity, "critical", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(fault.Recoverability, "service_required", StringComparison.OrdinalIgnoreCase));
}
