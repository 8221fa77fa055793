/*
 * Reports a parameter write's outcome; readback value and error fields default to null.
 */
namespace Brinelor.Desktop.Devices;

public sealed record PrinterParameterWriteResult(
    PrinterParameterWriteOutcome Outcome,
    WpcpSettingValue? Readback = null,
    string? ErrorCode = null,
    string? ErrorDetail = null);
