namespace PriraFen.Core.Printers.Settings;

/// <summary>
/// Normalized result of a best-effort printer setting write.
/// </summary>
/// <param name="Accepted">True only when the printer returned an explicit success response.</param>
/// <param name="Applied">True only after the setting was read back with the expected value.</param>
/// <param name="ActualValue">Value read back from the printer, or null when the setting was not applied.</param>
/// <param name="ErrorCode">Normalized failure code; null only for a successful guarded write.</param>
public sealed record DeviceSettingWriteResult(
    bool Accepted,
    bool Applied,
    bool? ActualValue,
    string? ErrorCode = null);
