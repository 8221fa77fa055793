namespace PriraFen.Core.Printers.Wpcp;

/// <summary>
/// Rules for error records of firmware without the structured fault contract, read from their
/// classification text (the record's error, message and state fields, or the raw payload).
/// </summary>
public static class PrinterLegacyErrorRecordPolicy
{
    private static readonly string[] FaultWords = ["error", "fail", "fault", "alarm", "abnormal", "timeout", "exception"];
    private static readonly string[] PrintWords = ["print", "job", "gcode", "file"];

    /// <summary>
    /// A record the printer keeps for its own diagnostics: its fault is internal, or its text starts
    /// with "internal".
    /// </summary>
    public static bool IsInternalDiagnosticRecord(string classificationText, WpcpV2FaultEvent? normalizedFault) =>
        PrinterFaultPresentation.IsInternalDiagnostic(normalizedFault) ||
        (classificationText ?? string.Empty).TrimStart().StartsWith("internal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fault for a parsed fault or fault wording, Print for a job record, Activity for any other
    /// state record; an empty record or an internal diagnostic is suppressed.
    /// </summary>
    public static PrinterLegacyErrorRecordDisposition Classify(string classificationText, WpcpV2FaultEvent? parsedFault)
    {
        if (IsInternalDiagnosticRecord(classificationText, parsedFault) || (parsedFault is null && string.IsNullOrWhiteSpace(classificationText)))
            return PrinterLegacyErrorRecordDisposition.Suppress;
        if (parsedFault is not null || FaultWords.Any(word => classificationText.Contains(word, StringComparison.OrdinalIgnoreCase)))
            return PrinterLegacyErrorRecordDisposition.Fault;
        return IsPrintRecord(classificationText)
            ? PrinterLegacyErrorRecordDisposition.Print
            : PrinterLegacyErrorRecordDisposition.Activity;
    }

    private static bool IsPrintRecord(string text) => PrintWords.Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));
}
