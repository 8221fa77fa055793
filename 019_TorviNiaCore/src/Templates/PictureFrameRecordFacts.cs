/*
 * Pairs signature strings, keyed by name, with a validity flag for a record.
 */
namespace TorviNia.Core.Templates;

public sealed record PictureFrameRecordFacts(IReadOnlyDictionary<string, string> Signatures, bool Valid);
