namespace TorviNia.Core.Templates;

/// <summary>
/// The stamps of one batch generation; a progress or completion counts only while every stamp
/// still matches the batch.
/// </summary>
public sealed record BookmarkBatchContext(string Bid, long ProjectGeneration, long Token, long ListRev, long RawRev, string StyleKey);
