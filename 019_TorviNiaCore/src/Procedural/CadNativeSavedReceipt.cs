/*
 * Pairs a call's receipt with its call identifier and fingerprint string.
 */
namespace TorviNia.Core.Procedural;

public sealed record CadNativeSavedReceipt(
    string CallId,
    string Fingerprint,
    CadNativeCallReceipt Receipt);
