/*
 * Immutable record holding a protocol kind, endpoint, device identifier, lock flag and reason
 * text.
 */
namespace PriraFen.Core.Printers.Legacy.Belraren;

public sealed record BelrarenProtocolSelection(
    BelrarenProtocolKind Protocol,
    string Endpoint,
    string DeviceId,
    bool IsLocked,
    string Reason);
