/*
 * Checks the reusable section and path assets a procedural program stores, finds the feature nodes
 * that depend on an asset, and resolves feature references against stored geometry. Validate
 * bounds asset identity, metadata, geometry and the total point count. AffectedNodes backs
 * RemoveUnused. Resolve substitutes asset geometry into code blocks and refuses references whose
 * revision or kind no longer match.
 */
using System.Numerics;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Procedural;

public static class CadProceduralInputs
{
    public static void Validate(CadProceduralProgram program)
    {
        // A null list is rejected rather than treated as empty.
        if (program.Inputs is null || program.Inputs.Count > 128) throw new InvalidDataException("工程输入资产数量超限。");
        var ids = new HashSet<Guid>();
        long points = 0;
        foreach (CadProceduralInputAsset asset in program.Inputs)
        {
            // Ids must be non-empty and unique, because HashSet.Add returns false on a repeat. The
            // fingerprint must be exactly 64 hex characters, and SamplingTolerance must lie in
            // [0.000001, 1].
            if (asset is null || asset.Id == Guid.Empty || !ids.Add(asset.Id) || asset.Revision < 1 ||
                !Enum.IsDefined(asset.Kind) || string.IsNullOrWhiteSpace(asset.Name) || asset.Name!.Length > 128 ||
                asset.SourceSummary is null || asset.SourceSummary.Length > 512 ||
                asset.SourceFingerprint is null || asset.SourceFingerprint.Length != 64 ||
                !asset.SourceFingerprint.All(Uri.IsHexDigit) || !double.IsFinite(asset.SamplingTolerance) ||
                asset.SamplingTolerance is < 0.000001 or > 1)
                throw new InvalidDataException("工程输入资产身份、版本或来源元数据无效。");
            bool valid;
            if (asset.Kind is CadProceduralInputKind.Section)
            {
                // A section asset may not hold a path or point at another asset. It needs 1 to 64
                // rings of at least 3 finite points, a StartFraction in [0, 1), and orthonormal
                // axes.
                valid = asset.Path is null && asset.Section?.SourceAssetId is null &&
                    asset.Section?.Contours is { Count: >= 1 and <= 64 } contours &&
                    !contours.Any(ring => ring is null || ring.Length < 3 || ring.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y))) &&
                    Finite(asset.Section!.Origin) && Finite(asset.Section.XAxis) && Finite(asset.Section.YAxis) &&
                    double.IsFinite(asset.Section.StartFraction) && asset.Section.StartFraction >= 0 && asset.Section.StartFraction < 1 &&
                    ValidFrame(asset.Section.XAxis, asset.Section.YAxis);
                if (!valid) throw new InvalidDataException("保留截面缺少有效闭环数据。");
                // The total accumulates across assets, so the 32,768 cap applies to the whole
                // program.
                points += asset.Section!.Contours.Sum(ring => ring.Length);
            }
            else
            {
                valid = asset.Section is null && asset.Path?.SourceAssetId is null &&
                    asset.Path?.Points is { Count: <= 2049 } polyline &&
                    !polyline.Any(p => !Finite(p)) && Finite(asset.Path.Origin) &&
                    Enum.IsDefined(asset.Path.Kind) && double.IsFinite(asset.Path.Radius) &&
                    double.IsFinite(asset.Path.AngleDegrees) && double.IsFinite(asset.Path.Pitch) && double.IsFinite(asset.Path.Turns) &&
                    asset.Path.Segments is >= 3 and <= 2048;
                // Because && binds tighter than ||, a polyline path needs at least 2 points and
                // any other kind needs a positive radius. When valid is false, these checks are
                // short-circuited, so a null Path is never dereferenced.
                if (!valid || asset.Path!.Kind == CadPathKind.Polyline && asset.Path.Points.Count < 2 ||
                    asset.Path.Kind != CadPathKind.Polyline && asset.Path.Radius <= 0)
                    throw new InvalidDataException("保留路径数据无效。");
                points += asset.Path!.Points.Count;
            }
            if (points > 32_768) throw new InvalidDataException("工程输入采样点总量超限。");
        }
    }
    private static bool Finite(CadVector3 vector) => double.IsFinite(vector.X) && double.IsFinite(vector.Y) && double.IsFinite(vector.Z);
    /// <summary>
    /// With a tolerance of 0.0001, x (1,0,0) and y (0,1,0) give 1, 1 and 0 and pass, while y
    /// (0,1.001,0) fails. The finiteness check catches squares that overflow.
    /// </summary>
    private static bool ValidFrame(CadVector3 x, CadVector3 y)
    {
        double xx = x.X * x.X + x.Y * x.Y + x.Z * x.Z;
        double yy = y.X * y.X + y.Y * y.Y + y.Z * y.Z;
        double dot = x.X * y.X + x.Y * y.Y + x.Z * y.Z;
        return double.IsFinite(xx + yy + dot) && Math.Abs(Math.Sqrt(xx) - 1) <= 0.0001 &&
            Math.Abs(Math.Sqrt(yy) - 1) <= 0.0001 && Math.Abs(dot) <= 0.0001;
    }

    public static IReadOnlySet<string> AffectedNodes(CadProceduralProgram program, Guid assetId)
    {
        CadProceduralGraph.Order(program);
        if (!program.Inputs.Any(asset => asset.Id == assetId)) throw new InvalidDataException("找不到输入资产。");
        // Direct users seed the set, and the loop adds each node that depends on a member. One
        // pass catches a chain A, B, C, where C depends on B and B on A, only if Order yields
        // dependencies first.
        var affected = program.Nodes.Where(node => ReferencedAssetIds(node).Contains(assetId)).Select(node => node.Id)
            .ToHashSet(StringComparer.Ordinal);
        foreach (CadFeatureNode node in CadProceduralGraph.Order(program))
            if (node.Dependencies.Any(affected.Contains)) affected.Add(node.Id);
        return affected;
    }

    public static CadProceduralProgram RemoveUnused(CadProceduralProgram program, Guid assetId)
    {
        // An unknown id throws inside AffectedNodes.
        if (AffectedNodes(program, assetId).Count != 0)
            throw new InvalidOperationException("输入仍被特征引用，请先烘焙或处理全部受影响特征。");
        return program with { Inputs = program.Inputs.Where(asset => asset.Id != assetId).ToArray() };
    }

    public static IReadOnlySet<Guid> ReferencedAssetIds(CadFeatureNode node)
    {
        var ids = new HashSet<Guid>();
        // Blocks are serialised to JSON and scanned at every depth, so any property named
        // SourceAssetId counts, whatever block holds it.
        if (node.Blocks.Count == 0) return ids;
        using JsonDocument document = JsonDocument.Parse(JsonSerializer.Serialize(node.Blocks));
        Collect(document.RootElement, ids);
        return ids;
    }

    internal static IReadOnlyList<CadCodeBlock> Resolve(IReadOnlyList<CadCodeBlock> blocks, CadProceduralProgram program) =>
        blocks.Select(block => block switch
        {
            CadCodeOperationBlock operation when operation.Template.AdvancedGeometry is { } geometry => operation with
            {
                Template = operation.Template with
                {
                    AdvancedGeometry = geometry with
                    {
                        Sections = geometry.Sections.Select(section => Section(section, program)).ToArray(),
                        Path = Path(geometry.Path, program)
                    }
                }
            },
            CadCodeRepeatBlock repeat => repeat with { Body = Resolve(repeat.Body, program) },
            CadCodeIfBlock conditional => conditional with
            {
                Then = Resolve(conditional.Then, program),
                Else = Resolve(conditional.Else, program)
            },
            _ => block
        }).ToArray();

    private static CadSectionDefinition Section(CadSectionDefinition reference, CadProceduralProgram program)
    {
        // Only Contours come from the asset, as fresh copies. The reference keeps its frame and
        // other fields.
        if (reference.SourceAssetId is not { } id) return reference;
        CadProceduralInputAsset asset = Required(program, id, reference.SourceRevision, CadProceduralInputKind.Section);
        return reference with { Contours = asset.Section!.Contours.Select(ring => ring.ToArray()).ToArray() };
    }

    private static CadPathDefinition? Path(CadPathDefinition? reference, CadProceduralProgram program)
    {
        // The stored path supplies everything except the reference's id, revision, Origin and
        // Reverse. The id is set again because Validate requires stored paths to have a null
        // SourceAssetId.
        if (reference?.SourceAssetId is not { } id) return reference;
        CadProceduralInputAsset asset = Required(program, id, reference.SourceRevision, CadProceduralInputKind.Path);
        CadPathDefinition preserved = asset.Path!;
        return preserved with
        {
            SourceAssetId = id,
            SourceRevision = reference.SourceRevision,
            Origin = reference.Origin,
            Reverse = reference.Reverse
        };
    }

    private static CadProceduralInputAsset Required(CadProceduralProgram program, Guid id, long revision, CadProceduralInputKind kind)
    {
        CadProceduralInputAsset asset = program.Inputs.SingleOrDefault(item => item.Id == id)
            ?? throw new InvalidDataException("生成特征引用了缺失输入资产。");
        // A changed revision or kind stops resolution, with no fallback to the newest revision.
        if (asset.Revision != revision || asset.Kind != kind) throw new InvalidDataException("输入资产版本或类型已变化，请重新绑定后重建。");
        return asset;
    }

    private static void Collect(JsonElement element, HashSet<Guid> ids)
    {
        // Null SourceAssetId values are not strings and are skipped, while a non-GUID string makes
        // GetGuid throw.
        if (element.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty property in element.EnumerateObject())
                if (property.Name == "SourceAssetId" && property.Value.ValueKind == JsonValueKind.String) ids.Add(property.Value.GetGuid());
                else Collect(property.Value, ids);
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in element.EnumerateArray()) Collect(item, ids);
    }
}
