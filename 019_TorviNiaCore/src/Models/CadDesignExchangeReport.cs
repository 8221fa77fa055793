/*
 * Immutable record holding a version, a lineage and two target hash strings.
 */
namespace TorviNia.Core.Models
{
    public sealed record CadDesignExchangeReport(
        int Version,
        CadDesignLineage Lineage,
        string TargetContentHash,
        string TargetDesignHash);
}
