/*
 * Holds one split's source triangle count and each resulting part's triangle count, deriving the
 * part count from that list.
 */
namespace Brinelor.Desktop.Workspace;

public sealed record ModelSplitResult(
    int OriginalTriangles,
    IReadOnlyList<int> PartTriangleCounts)
{
    public int PartCount => PartTriangleCounts.Count;
}
