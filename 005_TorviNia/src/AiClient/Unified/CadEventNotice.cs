/*
 * Records that pair stream sequence positions with a resync flag.
 */
namespace TorviNia.AiClient.Unified;

public sealed record CadEventNotice(long Sequence, bool ResyncRequired);

public sealed record CadEventMarker(string StreamId, long LatestSequence, long NextSequence, bool ResyncRequired);
