/*
 * Bundles an evaluated document with rebuilt and reused node id lists, an expanded operation
 * count, and parameter receipts that default to empty.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using System.Collections.Frozen;
using System.Text.Json;

namespace TorviNia.Core.Procedural;

public sealed record CadProceduralEvaluation(
    CadDocument Document,
    IReadOnlyList<string> RebuiltNodeIds,
    IReadOnlyList<string> ReusedNodeIds,
    int ExpandedOperationCount)
{
    public IReadOnlyList<CadParameterReceipt> ParameterChanges { get; init; } = [];
}
