/*
 * Computes stable content hashes for a CAD design, merges design change histories, and builds and
 * checks exchange lineage records that tie a converted copy back to its source project. Each hash
 * goes through the canonical JSON hasher with its own label, and inputs are sorted first so list
 * order cannot change a digest. The render hash embeds the geometry hash, so any geometry change
 * also changes the render hash. A lineage record is stamped with the source's design content hash
 * at creation, which CompareOrigin later checks against a live snapshot, while Validate enforces
 * the size and consistency limits on stored records.
 */
using System.IO;
using System.Linq;
using AiContracts = TorviNia.AiServer.Contracts;
using Models = TorviNia.Core.Models;

namespace TorviNia.Core.Services;

#region SelritiaCore/Services/CadDesignHashes.cs

/// <summary>
/// 设计真相哈希：项目、目标、假设、需求、上下文、清单、几何、渲染。
/// </summary>
public static class CadDesignHashes
{
    /// <summary>
    /// The identity is the triple of project id, revision and design content hash, so two snapshots
    /// at the same revision with different content get different identities.
    /// </summary>
    public static AiContracts.CadSnapshotIdentity Snapshot(Models.CadProjectSnapshot snapshot) => new(
        snapshot.Document.ProjectId,
        snapshot.Document.Revision,
        CadDesignArchiveContract.DesignContentHash(snapshot));

    public static string GoalSet(AiContracts.CadGoalSet goals) => AiContracts.CadProtocolHashes.GoalSet(goals);
    public static string AssumptionSet(AiContracts.CadAssumptionSet assumptions) => AiContracts.CadProtocolHashes.AssumptionSet(assumptions);
    /// <summary>
    /// Inactive requirements are dropped and the rest sorted by Id with ordinal comparison; for
    /// example active B, inactive A and active C hash as [B, C]. A document without design data
    /// hashes as revision 0 with an empty list rather than failing.
    /// </summary>
    public static string ActiveRequirements(Models.CadDocument document) => AiContracts.CadCanonicalJson.Hash("active-requirements", new
    {
        requirementRevision = document.DesignData?.DesignSemantics.RequirementRevision ?? 0,
        requirements = (document.DesignData?.DesignSemantics.Requirements ?? [])
            .Where(x => x.Active)
            .OrderBy(x => x.Id, StringComparer.Ordinal)
            .ToArray(),
    });
    public static string Context(AiContracts.CadJobContext context) => AiContracts.CadProtocolHashes.Context(context);
    public static string InputManifest(AiContracts.CadJobPrepare prepare, string contextHash, IReadOnlyList<AiContracts.CadJobArtifact> artifacts) =>
        AiContracts.CadProtocolHashes.InputManifest(prepare, contextHash, artifacts);

    /// <summary>
    /// Objects and groups are sorted by Id and group members are sorted too, so reordering them
    /// leaves the hash unchanged. Appearance, visibility and name are left out here, so renaming or
    /// recolouring an object keeps the geometry hash. When there is no procedural data, a fixed
    /// fingerprint is used in its place.
    /// </summary>
    public static string Geometry(Models.CadProjectSnapshot snapshot) => AiContracts.CadCanonicalJson.Hash("geometry", new
    {
        version = 1,
        unit = "mm",
        coordinateFrame = snapshot.AuthoringContext.CoordinateFrame,
        holeEvaluationVersion = snapshot.AuthoringContext.HoleEvaluationVersion,
        environmentFingerprint = snapshot.Document.Procedural?.EnvironmentFingerprint ?? "cad-managed-v1",
        objects = snapshot.Document.Objects.OrderBy(x => x.Id).Select(x => new
        {
            x.Id,
            x.ShapeKind,
            x.ShapeDefinitionId,
            x.Transform,
            x.Role,
            x.PrimitiveParameters,
            x.MeshData,
            x.Text,
            x.TextFontFamily,
        }).ToArray(),
        groups = snapshot.Document.Groups.OrderBy(x => x.Id).Select(x => new { x.Id, x.ParentGroupId, MemberObjectIds = x.MemberObjectIds.Order().ToArray(), x.IsBooleanDisabled }).ToArray(),
    });

    /// <summary>
    /// Adds the appearance, visibility and name fields that geometry leaves out, plus the caller's
    /// configuration of any type, so a rename changes only this hash.
    /// </summary>
    public static string Render<T>(Models.CadProjectSnapshot snapshot, T configuration) => AiContracts.CadCanonicalJson.Hash("render", new
    {
        geometry = Geometry(snapshot),
        configuration,
        appearances = snapshot.Document.Objects.OrderBy(x => x.Id).Select(x => new { x.Id, x.Appearance, x.IsVisible, x.Name }).ToArray(),
    });
}
#endregion

#region Internal/CadDesignHistory.cs

internal static class CadDesignHistory
{
    /// <summary>
    /// Walks the original entries first and then the candidate entries, keeping the first record
    /// seen for each Id in that order. A later record with the same Id and an identical content
    /// digest is skipped; one with a different digest throws. For example, original [a] with
    /// candidate [a, b] gives [a, b], but a candidate holding an edited a is rejected.
    /// </summary>
    internal static Models.CadDesignChange[] Merge(IReadOnlyList<Models.CadDesignChange> original, IReadOnlyList<Models.CadDesignChange> candidate)
    {
        var items = new List<Models.CadDesignChange>(original.Count + candidate.Count);
        var seen = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in original.Concat(candidate))
        {
            var digest = AiContracts.CadCanonicalJson.Hash("immutable-design-history", item);
            if (seen.TryGetValue(item.Id, out var previous))
            {
                if (previous != digest) throw new InvalidDataException("HISTORY_RECORD_CONFLICT");
                continue;
            }
            seen.Add(item.Id, digest);
            items.Add(item);
        }

        return items.ToArray();
    }
}
#endregion

#region SelritiaCore/Services/CadDesignLineageService.cs

/// <summary>创建和校验交换身份、映射、损失报告与原件基线比较。</summary>
public static class CadDesignLineageService
{
    /// <summary>
    /// Each source object, group, feature node and parameter gets a map entry whose value is the
    /// same id if the target still has it, or null if it was lost in conversion. ToDictionary
    /// throws if the source holds duplicate ids. The parent exchange id chains to the source's own
    /// lineage, if it has one.
    /// </summary>
    public static Models.CadDesignLineage Create(
        Models.CadProjectSnapshot source,
        Models.CadDocument target,
        string targetFormat,
        string mode,
        string[] losses)
    {
        if (source.Document.ProjectId == target.ProjectId) throw new InvalidDataException("独立副本必须有新工程身份。");
        var targets = target.Objects.Select(x => x.Id).ToHashSet();
        var groups = target.Groups.Select(x => x.Id).ToHashSet();
        var features = target.Procedural?.Program.Nodes.Select(x => x.Id).ToHashSet(StringComparer.Ordinal) ?? [];
        var parameters = target.Procedural?.Program.Parameters.Select(x => x.Id).ToHashSet(StringComparer.Ordinal) ?? [];
        var lineage = new Models.CadDesignLineage(
            Guid.NewGuid(),
            source.Document.ProjectId,
            source.Document.Revision,
            CadDesignArchiveContract.DesignContentHash(source),
            source.SourceFormatFamily ?? "selritia",
            targetFormat,
            mode,
            losses)
        {
            TargetProjectId = target.ProjectId,
            ParentExchangeId = source.Document.DesignData?.Lineage?.ExchangeId,
            IdentityMap = new Models.CadDesignIdentityMap(
                1,
                source.Document.Objects.ToDictionary(x => x.Id, x => targets.Contains(x.Id) ? (Guid?)x.Id : null),
                source.Document.Groups.ToDictionary(x => x.Id, x => groups.Contains(x.Id) ? (Guid?)x.Id : null),
                (source.Document.Procedural?.Program.Nodes ?? []).ToDictionary(x => x.Id, x => features.Contains(x.Id) ? x.Id : null, StringComparer.Ordinal),
                (source.Document.Procedural?.Program.Parameters ?? []).ToDictionary(x => x.Id, x => parameters.Contains(x.Id) ? x.Id : null, StringComparer.Ordinal)),
        };
        return lineage;
    }

    /// <summary>
    /// A result of "origin_matches" needs both the same revision and a matching design hash; a
    /// same-revision snapshot with edited content reports "origin_changed".
    /// </summary>
    public static string CompareOrigin(Models.CadDesignLineage lineage, Models.CadProjectSnapshot origin)
    {
        if (lineage.OriginProjectId != origin.Document.ProjectId) return "different_origin";
        return lineage.OriginRevision == origin.Document.Revision && CadDesignArchiveContract.MatchesDesignHash(origin, lineage.OriginDesignHash)
            ? "origin_matches"
            : "origin_changed";
    }

    public static void Validate(Models.CadDesignLineage lineage)
    {
        // Allows at most 10,000 entries and no empty Guid as key or value, and rejects the map
        // when two source ids point to the same non-null target.
        static void CheckGuid(Dictionary<Guid, Guid?> items)
        {
            if (items.Count > 10_000 ||
                items.Any(x => x.Key == Guid.Empty || x.Value == Guid.Empty) ||
                items.Values.Where(x => x.HasValue).Distinct().Count() != items.Values.Count(x => x.HasValue)) throw new InvalidDataException("交换对象映射冲突。");
        }
        // Keys must be non-blank and at most 128 characters; values may be null (lost) but
        // otherwise follow the same limits and must be distinct under ordinal comparison.
        static void CheckString(Dictionary<string, string> items)
        {
            if (items.Count > 10_000 ||
                items.Any(x => string.IsNullOrWhiteSpace(x.Key) || x.Key.Length > 128 || x.Value is not null && (string.IsNullOrWhiteSpace(x.Value) || x.Value.Length > 128)) ||
                items.Values.Where(x => x is not null).Distinct(StringComparer.Ordinal).Count() != items.Values.Count(x => x is not null)) throw new InvalidDataException("交换特征映射冲突。");
        }
        // A present target id must not be empty or equal to the origin, the record cannot be its
        // own parent, and the loss report is capped at 128 entries of at most 16,384 characters
        // each.
        if (lineage.TargetProjectId is Guid target && (target == Guid.Empty || target == lineage.OriginProjectId) ||
            lineage.ParentExchangeId == lineage.ExchangeId ||
            lineage.LossReport.Length > 128 ||
            lineage.LossReport.Any(x => x is null || x.Length > 16384))
            throw new InvalidDataException("交换身份或损失报告无效。");

        // A record without an identity map passes once the checks above succeed.
        if (lineage.IdentityMap is null) return;
        if (lineage.TargetProjectId is not Guid || lineage.IdentityMap.Version != 1 ||
            lineage.IdentityMap.Objects is null || lineage.IdentityMap.Groups is null ||
            lineage.IdentityMap.Features is null || lineage.IdentityMap.Parameters is null)
            throw new InvalidDataException("交换映射缺少必要字段。");
        CheckGuid(lineage.IdentityMap.Objects);
        CheckGuid(lineage.IdentityMap.Groups);
        CheckString(lineage.IdentityMap.Features);
        CheckString(lineage.IdentityMap.Parameters);
        // A copy in "source" mode must report no losses and map every element, so any null mapping
        // fails here.
        if (lineage.ConversionMode == "source" && (
            lineage.LossReport.Length > 0 ||
            lineage.IdentityMap.Objects.ContainsValue(null) ||
            lineage.IdentityMap.Groups.ContainsValue(null) ||
            lineage.IdentityMap.Features.ContainsValue(null) ||
            lineage.IdentityMap.Parameters.ContainsValue(null)))
            throw new InvalidDataException("源副本不得隐瞒身份或资料丢失。");
    }
}
#endregion
