/*
 * Unknown assumes a maximal total with more pages pending.
 */
namespace PriraFen.Core.Profiles;

public sealed record ProfilePageState(long TotalCount, bool HasMore)
{
    public static ProfilePageState Unknown => new(long.MaxValue, true);

    /// <summary>
    /// Without a server flag: page 2, size 20, received 20, total 70 gives 60 &lt; 70, so more;
    /// zero received always means none.
    /// </summary>
    public static ProfilePageState FromResponse(
        long total, bool? hasMore, int page, int size, int received)
        => new(total, hasMore ?? (received > 0 && (long)page * size + received < total));
}
