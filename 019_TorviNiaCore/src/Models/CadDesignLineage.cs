/*
 * Records where an exchanged design came from (origin project, revision and hash), how its format
 * was converted, and what was lost; the optional target project, identity map and parent exchange
 * are left out of the JSON when null.
 */
using System.Text.Json.Serialization;

namespace TorviNia.Core.Models;

public sealed record CadDesignLineage(
    Guid ExchangeId,
    Guid OriginProjectId,
    long OriginRevision,
    string OriginDesignHash,
    string SourceFormat,
    string TargetFormat,
    string ConversionMode,
    string[] LossReport)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? TargetProjectId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadDesignIdentityMap? IdentityMap { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? ParentExchangeId { get; init; }
}
