/*
 * Builds an AI request snapshot of a CAD document. Each sent object becomes a DTO with a "scene:N"
 * reference, the selection is turned into those references, and a SHA-256 revision is taken over a
 * canonical text form of the printer, scope, objects, groups and workplane. Build validates its
 * input, assigns aliases and group descriptors, and hashes the full uncompressed scene. Only after
 * that does it compress a v3 scene of more than 128 objects into at most 128 entries. The snapshot
 * ends with a map from each reference back to its object Guid; aggregate entries have no Guid and
 * get no mapping.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Printing;

namespace TorviNia.Core.Ai;

public static class AiSceneContextBuilder
{
    /// <summary>
    /// Scope is checked before schemaVersion, so a bad scope throws first. Example: 130 objects
    /// throw under schema 1, but under schema 3 they are sent through CompressV3Scene.
    /// </summary>
    public static AiSceneContextSnapshot Build(CadDocument document, PrinterProfile printer, string scope, int schemaVersion = 1, CadWorkplane? workplane = null, double? gridStepMm = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(printer);
        // Only these three exact strings are accepted; the pattern match is case-sensitive.
        if (scope is not ("newModel" or "addToCurrent" or "modifySelection"))
        {
            throw new ArgumentOutOfRangeException(nameof(scope), "AI 请求范围无效。");
        }
        // With "newModel" there are no aliases, no selection and no groups, so the revision covers
        // only the printer, the scope and, for v3, the workplane and grid.
        var sourceObjects = scope == "newModel"
            ? Array.Empty<CadObject>()
            : document.Objects.ToArray();
        if (schemaVersion is not (1 or 3))
        {
            throw new ArgumentOutOfRangeException(nameof(schemaVersion), "AI 场景 schemaVersion 无效。");
        }
        if (schemaVersion == 1 && sourceObjects.Length > 128)
        {
            throw new InvalidOperationException("AI v1 场景摘要最多支持 128 个对象。");
        }
        // References are 1-based document positions, e.g. the third object becomes "scene:3".
        // ToDictionary throws if two objects share an Id.
        var fullAliases = sourceObjects
            .Select((item, index) => (item.Id, Alias: $"scene:{index + 1}"))
            .ToDictionary(item => item.Id, item => item.Alias);
        var groupByMember = BuildGroupAliases(document, sourceObjects);
        var fullObjects = sourceObjects
            .Select(item => ToDto(item, fullAliases[item.Id], schemaVersion, groupByMember.GetValueOrDefault(item.Id)))
            .ToArray();
        // Selected ids outside the sent objects are dropped. The ordinal sort puts "scene:10"
        // before "scene:2", which is still deterministic.
        var fullSelection = document.SelectedObjectIds
            .Where(fullAliases.ContainsKey)
            .Select(id => fullAliases[id])
            .Order(StringComparer.Ordinal)
            .ToArray();
        var fullGroups = scope == "newModel" ? Array.Empty<CadGroup>() : document.Groups.ToArray();
        // The revision is hashed from the full objects and aliases before any compression, so it
        // reflects every object even when the returned list is compressed.
        var revision = CalculateRevision(printer, scope, fullSelection, fullObjects, fullGroups, fullAliases, schemaVersion, workplane, gridStepMm);
        // Exactly 128 objects are sent unchanged, while 129 trigger compression. That branch is
        // only reachable with schema 3, because v1 already threw above 128.
        var (objects, aliases) = sourceObjects.Length <= 128
            ? (fullObjects, fullAliases)
            : CompressV3Scene(document, sourceObjects, groupByMember);
        // The selection is rebuilt against the possibly compressed alias map. Compression keeps
        // every selected object as an individual entry within the first 127, so no selected
        // reference is lost.
        var selection = document.SelectedObjectIds
            .Where(aliases.ContainsKey)
            .Select(id => aliases[id])
            .Order(StringComparer.Ordinal)
            .ToArray();
        // The workplane is sent only for v3 and only when it differs from the build plate.
        // gridStepMm is passed through whatever the schema.
        var snapshotWorkplane = schemaVersion == 3 && workplane is not null && workplane != CadWorkplane.BuildPlate
            ? new AiWorkplaneDto(ToVector(workplane.Origin), ToVector(workplane.Normal))
            : null;
        // The last argument inverts the alias map into reference→Guid with ordinal keys.
        return new AiSceneContextSnapshot(
            revision,
            selection,
            objects,
            snapshotWorkplane,
            gridStepMm,
            aliases.ToDictionary(item => item.Value, item => item.Key, StringComparer.Ordinal));
    }

    /// <summary>
    /// Entries are ordered as follows: selected objects individually in document order, then one
    /// aggregate per group for the remaining grouped objects, then the remaining ungrouped objects
    /// individually. The first 127 entries are kept, and everything after them is merged into one
    /// trailing aggregate. References are renumbered by entry position. Example: 200 ungrouped
    /// objects with none selected give scene:1 to scene:127 as single objects and scene:128 as an
    /// aggregate of 73.
    /// </summary>
    private static (AiSceneObjectDto[] Objects, Dictionary<Guid, string> Aliases) CompressV3Scene(
        CadDocument document, IReadOnlyList<CadObject> sourceObjects,
        Dictionary<Guid, (string Id, string Name)> groupByMember)
    {
        // Selected objects must each stay individually addressable, and one entry is reserved for
        // the trailing aggregate, so more than 127 selected objects cannot fit and are rejected.
        var selected = document.SelectedObjectIds.Where(id => sourceObjects.Any(item => item.Id == id)).ToHashSet();
        if (selected.Count > 127)
        {
            throw new InvalidOperationException("AI 修改所选对象时最多支持 127 个选中对象。");
        }

        var entries = new List<(CadObject? Item, CadObject[] Members, string? GroupId, string? GroupName)>(128);
        var covered = new HashSet<Guid>();
        foreach (var item in sourceObjects.Where(item => selected.Contains(item.Id)))
        {
            entries.Add((item, [], null, null));
            covered.Add(item.Id);
        }

        // Selected group members were covered above, so a partly selected group is split between
        // individual entries and one aggregate of its unselected members. GroupBy keeps the order
        // in which each group's first member appears.
        foreach (var group in sourceObjects
                     .Where(item => !covered.Contains(item.Id) && groupByMember.ContainsKey(item.Id))
                     .GroupBy(item => groupByMember[item.Id].Id, StringComparer.Ordinal))
        {
            var members = group.ToArray();
            // Every member shares the same descriptor because the grouping key is the descriptor's
            // Id.
            var descriptor = groupByMember[members[0].Id];
            entries.Add((null, members, descriptor.Id, descriptor.Name));
            foreach (var member in members)
            {
                covered.Add(member.Id);
            }
        }

        foreach (var item in sourceObjects.Where(item => !covered.Contains(item.Id)))
        {
            entries.Add((item, [], null, null));
            covered.Add(item.Id);
        }

        // Taking 127 leaves room for one aggregate. Skipped group entries contribute all their
        // members, and skipped single entries contribute their object.
        var included = entries.Take(127).ToList();
        var omittedMembers = entries.Skip(127)
            .SelectMany(entry => entry.Item is null ? entry.Members : [entry.Item!])
            .ToArray();
        if (omittedMembers.Length > 0)
        {
            // The trailing aggregate has no group id and uses a fixed name.
            included.Add((null, omittedMembers, null, "场景其余对象"));
        }

        var aliases = new Dictionary<Guid, string>();
        var objects = new List<AiSceneObjectDto>(included.Count);
        for (var index = 0; index < included.Count; index++)
        {
            var entry = included[index];
            var reference = $"scene:{index + 1}";
            // Only single-object entries get an alias; the members of an aggregate cannot be
            // addressed by reference.
            if (entry.Item is { } item)
            {
                aliases[item.Id] = reference;
                objects.Add(ToDto(item, reference, 3, groupByMember.GetValueOrDefault(item.Id)));
            }
            else
            {
                objects.Add(ToAggregateDto(entry.Members, reference,
                    entry.GroupId, entry.GroupName));
            }
        }

        return (objects.ToArray(), aliases);
    }

    /// <summary>
    /// Merges members into one box that covers the union of their axis-aligned bounds. The position
    /// is the box centre, the size is the extent clamped to at least 0.001, rotation is zero and
    /// mirror is 1. Example: members spanning X from -5 to 15 give centre 5 and size 20. The box is
    /// visible if any member is visible and is always passed as locked. When groupName is blank,
    /// the name falls back to a label built from the member count. The member count is passed last.
    /// </summary>
    private static AiSceneObjectDto ToAggregateDto(CadObject[] members, string reference, string? groupId, string? groupName)
    {
        if (members.Length == 0)
        {
            throw new InvalidDataException("AI 聚合场景对象不能为空。");
        }
        var minX = members.Min(item => item.Transform.MinimumX);
        var maxX = members.Max(item => item.Transform.MaximumX);
        var minY = members.Min(item => item.Transform.MinimumY);
        var maxY = members.Max(item => item.Transform.MaximumY);
        var minZ = members.Min(item => item.Transform.MinimumZ);
        var maxZ = members.Max(item => item.Transform.MaximumZ);
        return new AiSceneObjectDto(reference, string.IsNullOrWhiteSpace(groupName) ? $"聚合对象（{members.Length}）" : groupName,
            "combined", "solid",
            new AiTransformDto(new AiVector3Dto((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2),
                new AiVector3Dto(0, 0, 0), new AiVector3Dto(Math.Max(.001, maxX - minX), Math.Max(.001, maxY - minY), Math.Max(.001, maxZ - minZ)),
                new AiVector3Dto(1, 1, 1)),
            members.Any(item => item.IsVisible), true, null, null, "generated.mesh", null, null, groupId, groupName, members.Length);
    }

    /// <summary>
    /// A hole role maps to "hole" and every other role to "solid". Text and font are filled only
    /// for text shapes. The v3-only fields stay null under v1, and an ungrouped object receives a
    /// default tuple, so its group fields are null.
    /// </summary>
    private static AiSceneObjectDto ToDto(CadObject item, string reference, int schemaVersion, (string Id, string Name) group)
    {
        return new AiSceneObjectDto(reference, item.Name, ToShapeKind(item.ShapeKind),
            item.Role == CadObjectRole.Hole ? "hole" : "solid",
            new AiTransformDto(ToVector(item.Position), ToVector(item.Transform.RotationDegrees), ToVector(item.Transform.Size), ToVector(item.Transform.MirrorScale)),
            item.IsVisible, item.IsLocked,
            item.ShapeKind == CadShapeKind.Text ? item.Text : null,
            item.ShapeKind == CadShapeKind.Text ? item.TextFontFamily.ToString() : null,
            schemaVersion == 3 ? item.ShapeDefinitionId : null,
            schemaVersion == 3 ? ToSparseParameters(item) : null,
            schemaVersion == 3 ? ToAppearance(item.Appearance) : null,
            schemaVersion == 3 ? group.Id : null,
            schemaVersion == 3 ? group.Name : null,
            null);
    }

    /// <summary>
    /// Writes one value per line with fixed keys. Strings are Unicode-normalized, and doubles use
    /// round-trip invariant formatting. Objects are sorted by reference and groups by name, so the
    /// output does not depend on dictionary or document order. The UTF-8 text is hashed and
    /// returned as "sha256:" plus lowercase hex. A change to any field written here changes the
    /// revision.
    /// </summary>
    private static string CalculateRevision(
        PrinterProfile printer, string scope, IReadOnlyList<string> selection,
        IReadOnlyList<AiSceneObjectDto> objects, IReadOnlyList<CadGroup> groups,
        Dictionary<Guid, string> aliases, int schemaVersion, CadWorkplane? workplane, double? gridStepMm)
    {
        var builder = new StringBuilder(1024);
        builder.Append("schema=").Append(schemaVersion).Append('\n')
            .Append("capability=").Append(schemaVersion == 3 ? "torvinia-ai-v3" : "torvinia-ai-v1").Append('\n')
            .Append("units=mm\n");
        builder.Append("printer=").Append(printer.DisplayName.Normalize()).Append('\n');
        // The build volume dimensions are written as bare numbers with no key, each on its own
        // line.
        AppendNumber(builder, printer.BuildVolume.Width);
        AppendNumber(builder, printer.BuildVolume.Depth);
        AppendNumber(builder, printer.BuildVolume.Height);
        builder.Append("scope=").Append(scope).Append('\n');
        foreach (var reference in selection)
        {
            builder.Append("selection=").Append(reference).Append('\n');
        }

        foreach (var item in objects.OrderBy(value => value.Reference, StringComparer.Ordinal))
        {
            builder.Append("object=")
                .Append(item.Reference).Append('|')
                .Append(item.Name.Normalize()).Append('|')
                .Append(item.ShapeKind).Append('|')
                .Append(item.Role).Append('|')
                .Append(item.IsVisible ? '1' : '0').Append('|')
                .Append(item.IsLocked ? '1' : '0').Append('\n');
            AppendTransform(builder, item.Transform);
            // Null text and empty text hash identically.
            builder.Append("text=").Append(item.Text?.Normalize() ?? "").Append('\n');
            builder.Append("font=").Append(item.FontFamily ?? "").Append('\n');
            if (schemaVersion == 3)
            {
                builder.Append("definition=").Append(item.ShapeDefinitionId ?? "").Append('\n');
                AppendPrimitiveParameters(builder, item.PrimitiveParameters);
                // The colour is followed by '|', and the opacity goes on its own line; a missing
                // appearance hashes as an empty colour with opacity 1.
                builder.Append("appearance=").Append(item.Appearance?.ColorHex ?? "").Append('|');
                AppendNumber(builder, item.Appearance?.Opacity ?? 1);
                builder.Append("groupId=").Append(item.GroupId ?? "").Append('\n');
                builder.Append("groupName=").Append(item.GroupName ?? "").Append('\n');
            }
        }

        // Ties on group name are broken by the joined sorted member references. Members that have
        // no alias are ignored, both here and in the member lines below.
        foreach (var group in groups.OrderBy(value => value.Name, StringComparer.Ordinal)
                     .ThenBy(value => string.Join("|", value.MemberObjectIds.Where(aliases.ContainsKey).Select(id => aliases[id]).Order(StringComparer.Ordinal)), StringComparer.Ordinal))
        {
            builder.Append("group=").Append(group.Name.Normalize()).Append('|')
                .Append(group.IsLocked ? '1' : '0').Append('\n');
            foreach (var member in group.MemberObjectIds.Where(aliases.ContainsKey).Select(id => aliases[id]).Order(StringComparer.Ordinal))
            {
                builder.Append("groupMember=").Append(member).Append('\n');
            }
        }


        // A null workplane hashes the same as the build plate, and a null grid step hashes as 0.
        if (schemaVersion == 3)
        {
            var safeWorkplane = workplane ?? CadWorkplane.BuildPlate;
            builder.Append("workplane\n");
            AppendVector(builder, ToVector(safeWorkplane.Origin));
            AppendVector(builder, ToVector(safeWorkplane.Normal));
            AppendNumber(builder, gridStepMm ?? 0);
        }
        return "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    /// <summary>
    /// A missing mirror scale hashes as 1,1,1.
    /// </summary>
    private static void AppendTransform(StringBuilder target, AiTransformDto transform)
    {
        AppendVector(target, transform.Position);
        AppendVector(target, transform.RotationDegrees);
        AppendVector(target, transform.Size);
        AppendVector(target, transform.MirrorScale ?? new AiVector3Dto(1, 1, 1));
    }

    private static void AppendVector(StringBuilder target, AiVector3Dto vector)
    {
        AppendNumber(target, vector.X);
        AppendNumber(target, vector.Y);
        AppendNumber(target, vector.Z);
    }

    /// <summary>
    /// Formatting with "R" under the invariant culture gives round-trippable text with a '.'
    /// decimal separator whatever the machine culture.
    /// </summary>
    private static void AppendNumber(StringBuilder target, double value)
    {
        target.Append(value.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
    }

    private static AiVector3Dto ToVector(CadVector3 value) => new(value.X, value.Y, value.Z);

    /// <summary>
    /// Groups are numbered 1-based in document order, counting groups that have no members among
    /// the sent objects. If an object belongs to several groups, the last group wins. For
    /// "newModel" the object set is empty, so the map is empty.
    /// </summary>
    private static Dictionary<Guid, (string Id, string Name)> BuildGroupAliases(CadDocument document, IReadOnlyList<CadObject> objects)
    {
        var objectIds = objects.Select(item => item.Id).ToHashSet();
        var aliases = new Dictionary<Guid, (string, string)>();
        var index = 0;
        foreach (var group in document.Groups)
        {
            index++;
            var descriptor = ($"group:{index}", group.Name);
            foreach (var member in group.MemberObjectIds.Where(objectIds.Contains))
            {
                aliases[member] = descriptor;
            }
        }
        return aliases;
    }

    /// <summary>
    /// Keeps only parameters that differ from the defaults. Integers are compared exactly and
    /// doubles with a 1e-9 tolerance. The defaults come from the catalog entry for
    /// ShapeDefinitionId and fall back to per-kind defaults only when the lookup throws
    /// KeyNotFoundException. Example: RadialSegments equal to the default becomes null.
    /// </summary>
    private static AiPrimitiveParametersDto? ToSparseParameters(CadObject item)
    {
        var value = item.PrimitiveParameters;
        if (value is null || item.ShapeKind == CadShapeKind.Combined)
        {
            return null;
        }
        CadPrimitiveParameters defaults;
        try { defaults = CadShapeCatalog.Get(item.ShapeDefinitionId).DefaultParameters; }
        catch (KeyNotFoundException) { defaults = CadPrimitiveParameters.ForShape(item.ShapeKind); }
        static int? Int(int value, int fallback) => value == fallback ? null : value;
        static double? Double(double value, double fallback) => Different(value, fallback) ? value : null;
        var result = new AiPrimitiveParametersDto(
            Int(value.RadialSegments, defaults.RadialSegments),
            Int(value.VerticalSegments, defaults.VerticalSegments),
            Int(value.CornerSegments, defaults.CornerSegments),
            Int(value.TubeSegments, defaults.TubeSegments),
            Double(value.CornerRadiusRatio, defaults.CornerRadiusRatio),
            Double(value.TopRadiusRatio, defaults.TopRadiusRatio),
            Double(value.WallThicknessRatio, defaults.WallThicknessRatio),
            Double(value.TubeRadiusRatio, defaults.TubeRadiusRatio),
            Double(value.MajorRadiusRatio, defaults.MajorRadiusRatio),
            Double(value.BevelSize, defaults.BevelSize),
            Double(value.StartAngleDegrees, defaults.StartAngleDegrees),
            Double(value.SlopeRatio, defaults.SlopeRatio),
            Double(value.CapHeightRatio, defaults.CapHeightRatio),
            Double(value.CapsuleCapRatio, defaults.CapsuleCapRatio),
            Double(value.EdgeRadiusRatio, defaults.EdgeRadiusRatio),
            Int(value.StarPoints, defaults.StarPoints),
            Double(value.InnerRadiusRatio, defaults.InnerRadiusRatio),
            Double(value.TwistDegrees, defaults.TwistDegrees));
        // If no parameter differs, the DTO equals an all-null instance and the method returns null
        // instead.
        return result == new AiPrimitiveParametersDto(null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null) ? null : result;
    }

    /// <summary>
    /// Sends only the fields that differ from a freshly constructed CadAppearance. A colour that
    /// differs only in letter case counts as the default, and opacity uses the 1e-9 tolerance.
    /// Returns null when both fields match.
    /// </summary>
    private static AiAppearanceDto? ToAppearance(CadAppearance appearance)
    {
        var defaults = new CadAppearance();
        var color = !string.Equals(appearance.BaseColorHex, defaults.BaseColorHex, StringComparison.OrdinalIgnoreCase)
            ? appearance.BaseColorHex
            : null;
        var opacity = Different(appearance.Opacity, defaults.Opacity) ? appearance.Opacity : (double?)null;
        return color is null && opacity is null ? null : new AiAppearanceDto(color, opacity);
    }

    /// <summary>
    /// A null value writes no line at all. Otherwise all 18 fields are written in fixed order, with
    /// an empty slot for each null; integers are plain invariant text and doubles use "R".
    /// </summary>
    private static void AppendPrimitiveParameters(StringBuilder target, AiPrimitiveParametersDto? value)
    {
        if (value is null)
        {
            return;
        }
        target.Append("parameters=")
            .Append(value.RadialSegments?.ToString(CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.VerticalSegments?.ToString(CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.CornerSegments?.ToString(CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.TubeSegments?.ToString(CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.CornerRadiusRatio?.ToString("R", CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.TopRadiusRatio?.ToString("R", CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.WallThicknessRatio?.ToString("R", CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.TubeRadiusRatio?.ToString("R", CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.MajorRadiusRatio?.ToString("R", CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.BevelSize?.ToString("R", CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.StartAngleDegrees?.ToString("R", CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.SlopeRatio?.ToString("R", CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.CapHeightRatio?.ToString("R", CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.CapsuleCapRatio?.ToString("R", CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.EdgeRadiusRatio?.ToString("R", CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.StarPoints?.ToString(CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.InnerRadiusRatio?.ToString("R", CultureInfo.InvariantCulture) ?? "").Append('|')
            .Append(value.TwistDegrees?.ToString("R", CultureInfo.InvariantCulture) ?? "").Append('\n');
    }

    /// <summary>
    /// Example: 0.5 and 0.5000000001 differ by 1e-10, so they count as equal.
    /// </summary>
    private static bool Different(double first, double second) => Math.Abs(first - second) > .000000001d;

    /// <summary>
    /// Any kind not listed throws, which aborts Build for the whole scene.
    /// </summary>
    private static string ToShapeKind(CadShapeKind shapeKind) => shapeKind switch
    {
        CadShapeKind.Box => "box",
        CadShapeKind.Cylinder => "cylinder",
        CadShapeKind.Sphere => "sphere",
        CadShapeKind.Cone => "cone",
        CadShapeKind.Frustum => "frustum",
        CadShapeKind.TriangularPrism => "triangularPrism",
        CadShapeKind.RoundedBox => "roundedBox",
        CadShapeKind.Torus => "torus",
        CadShapeKind.Tube => "tube",
        CadShapeKind.Text => "text",
        CadShapeKind.Combined => "combined",
        CadShapeKind.Wedge => "wedge",
        CadShapeKind.Hemisphere => "hemisphere",
        CadShapeKind.Capsule => "capsule",
        CadShapeKind.RoundedCylinder => "roundedCylinder",
        CadShapeKind.StarPrism => "starPrism",
        _ => throw new ArgumentOutOfRangeException(nameof(shapeKind))
    };
}
