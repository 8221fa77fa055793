namespace Brinelor.Desktop.App.Services;

/// <summary>
/// AccessCode and the device id may be null when no cloud binding exists.
/// </summary>
public sealed record ThingsBoardPrinterAccessState(
    string? ThingsBoardDeviceId,
    bool IsPrivate,
    string? AccessCode);
