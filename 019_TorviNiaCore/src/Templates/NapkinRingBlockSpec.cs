/*
 * Immutable record of three strings, compared by value.
 */
namespace TorviNia.Core.Templates;

public sealed record NapkinRingBlockSpec(
    string Key,
    string NativeCode,
    string PhraseKey);
