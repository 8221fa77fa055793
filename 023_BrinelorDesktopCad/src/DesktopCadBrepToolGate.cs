/*
 * Saved records pairing a call id and request hash with its receipt, and selection keys with a
 * source fingerprint.
 */
namespace Brinelor.Desktop.Cad;

public sealed record DesktopCadBrepSavedCall(
    string Id,
    string RequestHash,
    DesktopCadBrepToolReceipt Receipt);

public sealed record DesktopCadBrepSavedSelection(
    string Id,
    string SourceFingerprint,
    IReadOnlyList<string> Keys);
