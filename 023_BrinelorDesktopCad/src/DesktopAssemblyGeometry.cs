/*
 * Turns a document's assembly into print-ready data. It builds print layouts with one batch per
 * printed part, moves one occurrence between batches, and resolves either a stored batch or a
 * single chosen part into a snapshot that holds a standalone runtime document of baked meshes.
 * Part meshes arrive in local coordinates and are mapped onto the plate by a rigid pose, which
 * CenterAndDrop computes from the mesh's bounds. The editing methods return a new document built
 * with record `with` copies and run CadAssemblyService.Validate on it before returning it.
 */
namespace Brinelor.Desktop.Cad;

using TorviNia.Core.Editing;
using TorviNia.Core.Exporting;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;

public static class DesktopAssemblyGeometry
{
    /// <summary>
    /// Both the assembly occurrence and the supplied mesh must be Printed, and the mesh's PartId
    /// must equal occurrenceId. Every other occurrence, and any unowned output root, is reported as
    /// an exclusion.
    /// </summary>
    public static DesktopAssemblyPrintSnapshot ResolvePart(
        CadDocument document,
        DesktopAssemblyPartMesh part,
        Guid occurrenceId,
        CadReferenceWorkspaceSnapshot platform)
    {
        CadAssemblyService.Validate(document);
        var assembly = document.Assembly ?? throw new InvalidOperationException("请先定义零件。");
        var selected = assembly.Occurrences.SingleOrDefault(x => x.Id == occurrenceId)
            ?? throw new InvalidOperationException("所选零件已不存在，请重新选择。");
        if (selected.Purpose != CadPartPurpose.Printed || part.Purpose != CadPartPurpose.Printed || part.PartId != occurrenceId)
            throw new InvalidOperationException("请明确选择一个打印件；外购件和参考件不能制造输出。");
        // This path never calls ValidateBounds, so the part is output without a plate-fit check.
        ValidatePlatform(platform);
        // The pose is computed from identity, so any pose already stored for this occurrence in a
        // layout is not used here.
        var pose = CenterAndDrop(part.LocalMesh, CadRigidPose.Identity);
        var transformed = Transform(part.LocalMesh, pose);
        StlMeshValidator.Validate(transformed);
        var printedObject = ImportedMeshFactory.Create(
            transformed,
            part.Name,
            "#36C6D3",
            null,
            CadVector3.Zero) with { Id = part.PartId, Appearance = part.Appearance };
        // The runtime document holds only the baked part and carries the source project id and
        // revision, so the snapshot can be matched to the document it came from.
        var runtime = new CadDocument([printedObject], new HashSet<Guid>()) { ProjectId = document.ProjectId, Revision = document.Revision };
        // Each other occurrence becomes one exclusion with count 1. Any purpose other than Printed
        // or Purchased maps to Reference. Single throws if the definition id is missing or
        // duplicated.
        var excluded = assembly.Occurrences.Where(x => x.Id != occurrenceId)
            .Select(x => new DesktopAssemblyExclusion(x.Purpose switch
            {
                CadPartPurpose.Printed => DesktopAssemblyExclusionReason.Printed,
                CadPartPurpose.Purchased => DesktopAssemblyExclusionReason.Purchased,
                _ => DesktopAssemblyExclusionReason.Reference
            }, assembly.Definitions.Single(d => d.Id == x.DefinitionId).Name, x.Id, 1))
            .ToList();
        // Counts distinct output roots that no definition owns. For example, 5 roots with 3 owned
        // gives one Unassigned entry with count 2, an empty name and an empty id.
        var excludedOutputCount = CadAssemblyService.OutputRoots(document)
            .Except(assembly.Definitions.SelectMany(x => x.OutputIds)).Count();
        if (excludedOutputCount > 0) excluded.Add(new(DesktopAssemblyExclusionReason.Unassigned, string.Empty, Guid.Empty, excludedOutputCount));
        // The batch id and the placement id both reuse occurrenceId. The snapshot's layout id is
        // Guid.Empty because no stored layout is involved.
        var batch = new CadAssemblyPrintBatch(
            occurrenceId,
            part.Name,
            platform,
            [new CadAssemblyPrintPlacement(occurrenceId, occurrenceId, pose)]);
        return new DesktopAssemblyPrintSnapshot(
            document.ProjectId,
            document.Revision,
            Guid.Empty,
            batch,
            runtime,
            [.. excluded.Select(x => x.DiagnosticText)]) { Exclusions = excluded };
    }

    /// <summary>
    /// Removes the occurrence from every batch in the layout and then adds it to the target batch,
    /// so it ends up in exactly one batch. An existing placement keeps its id. Single throws for an
    /// unknown occurrence or layout.
    /// </summary>
    public static CadDocument Place(CadDocument document, Guid layoutId, Guid batchId, Guid occurrenceId, CadRigidPose pose)
    {
        pose.Validate();
        var assembly = document.Assembly ?? throw new InvalidOperationException("缺少装配。");
        if (assembly.Occurrences.Single(x => x.Id == occurrenceId).Purpose != CadPartPurpose.Printed)
            throw new InvalidOperationException("只能把打印件加入制造布局。");
        var layout = assembly.PrintLayouts.Single(x => x.Id == layoutId);
        if (!layout.Batches.Any(x => x.Id == batchId)) throw new InvalidOperationException("目标批次不存在。");
        // SingleOrDefault throws if the occurrence is already placed more than once across the
        // layout's batches.
        var existing = layout.Batches.SelectMany(x => x.Placements).SingleOrDefault(x => x.OccurrenceId == occurrenceId);
        var placement = new CadAssemblyPrintPlacement(existing?.Id ?? Guid.NewGuid(), occurrenceId, pose);
        var batches = layout.Batches.Select(b => b with
        {
            Placements = b.Placements.Where(x => x.OccurrenceId != occurrenceId)
                .Concat(b.Id == batchId ? new[] { placement } : Array.Empty<CadAssemblyPrintPlacement>()).ToArray()
        }).ToArray();
        var prepared = document with { Assembly = assembly with { PrintLayouts = [.. assembly.PrintLayouts.Select(x => x.Id == layoutId ? x with { Batches = batches } : x)] } };
        CadAssemblyService.Validate(prepared);
        return prepared;
    }

    /// <summary>
    /// Positions go through pose.Point and normals through pose.Direction. All other mesh data is
    /// carried over unchanged by the `with` copy.
    /// </summary>
    public static CadMeshData Transform(CadMeshData mesh, CadRigidPose pose) =>
        mesh with { Vertices = [.. mesh.Vertices.Select(v => v with { Position = pose.Point(v.Position), Normal = pose.Direction(v.Normal) })] };

    /// <summary>
    /// Appends a new layout and keeps the existing ones. Geometry that is not Printed is skipped.
    /// </summary>
    public static CadDocument CreateLayout(
        CadDocument document,
        IReadOnlyList<DesktopAssemblyPartMesh> geometry,
        string name,
        CadReferenceWorkspaceSnapshot platform)
    {
        var assembly = document.Assembly ?? throw new InvalidOperationException("请先定义零件。");
        ValidatePlatform(platform);
        var parts = geometry.Where(x => x.Purpose == CadPartPurpose.Printed).ToArray();
        if (parts.Length == 0) throw new InvalidOperationException("工程没有已定义的打印件。");
        // Batches follow the order of the geometry list and are numbered from 1, so the second
        // printed part named Bracket gets "2 · Bracket".
        var batches = parts.Select((part, index) => new CadAssemblyPrintBatch(
            Guid.NewGuid(),
            $"{index + 1} · {part.Name}",
            platform,
            [new(Guid.NewGuid(), part.PartId, CenterAndDrop(part.LocalMesh, CadRigidPose.Identity))])).ToArray();
        var layout = new CadAssemblyPrintLayout(Guid.NewGuid(), name, batches);
        var prepared = document with { Assembly = assembly with { PrintLayouts = [.. assembly.PrintLayouts, layout] } };
        CadAssemblyService.Validate(prepared);
        return prepared;
    }

    /// <summary>
    /// Applies the orientation to every vertex, then adds to its origin the negated X and Y
    /// midpoints and the negated minimum Z. For X from 10 to 30, Y from -4 to 6 and Z from 2 to 8,
    /// the offset is (-20, -1, -2). An empty vertex list makes Min throw.
    /// </summary>
    public static CadRigidPose CenterAndDrop(CadMeshData mesh, CadRigidPose orientation)
    {
        var points = mesh.Vertices.Select(v => orientation.Point(v.Position)).ToArray();
        var center = new CadVector3(
            -(points.Min(p => p.X) + points.Max(p => p.X)) / 2,
            -(points.Min(p => p.Y) + points.Max(p => p.Y)) / 2,
            -points.Min(p => p.Z));
        return orientation with { Origin = orientation.Origin + center };
    }

    /// <summary>
    /// Refuses the whole request unless every output root is owned and every printed occurrence is
    /// placed in some batch of this layout. Only then are the selected batch's placements baked.
    /// </summary>
    public static DesktopAssemblyPrintSnapshot Resolve(
        CadDocument document,
        IReadOnlyList<DesktopAssemblyPartMesh> geometry,
        Guid layoutId,
        Guid batchId)
    {
        CadAssemblyService.Validate(document);
        var assembly = document.Assembly ?? throw new InvalidOperationException("请先定义零件。");
        var owned = assembly.Definitions.SelectMany(x => x.OutputIds).ToHashSet();
        if (CadAssemblyService.OutputRoots(document).Any(id => !owned.Contains(id))) throw new InvalidOperationException("还有未归属最终输出，请明确用途后再确认完整制造清单。");
        var layout = assembly.PrintLayouts.SingleOrDefault(x => x.Id == layoutId) ?? throw new InvalidOperationException("请选择打印布局。");
        var batch = layout.Batches.SingleOrDefault(x => x.Id == batchId) ?? throw new InvalidOperationException("请选择打印批次。");
        ValidatePlatform(batch.Platform);
        var assigned = layout.Batches.SelectMany(x => x.Placements).Select(x => x.OccurrenceId).ToHashSet();
        if (assembly.Occurrences.Any(x => x.Purpose == CadPartPurpose.Printed && !assigned.Contains(x.Id)))
            throw new InvalidOperationException("打印布局还有未分配零件，请更新布局。");
        if (batch.Placements.Count == 0) throw new InvalidOperationException("当前批次没有打印件。");
        var objects = new List<CadObject>();
        foreach (var placement in batch.Placements)
        {
            // Single throws if the geometry list lacks the placed part or contains it twice.
            var part = geometry.Single(x => x.PartId == placement.OccurrenceId);
            if (part.Purpose != CadPartPurpose.Printed) throw new InvalidOperationException("当前布局包含外购件或参考件，请先移出制造清单。");
            var mesh = Transform(part.LocalMesh, placement.Pose);
            StlMeshValidator.Validate(mesh);
            // Unlike ResolvePart, each placed mesh is checked against the batch's plate volume.
            ValidateBounds(mesh, batch.Platform);
            var baked = ImportedMeshFactory.Create(mesh, part.Name, "#36C6D3", null, CadVector3.Zero);
            objects.Add(baked with { Id = part.PartId, Appearance = part.Appearance });
        }
        // Here the exclusions are plain text covering only non-printed occurrences. Unowned
        // outputs were already rejected above.
        var exclusions = assembly.Occurrences.Where(x => x.Purpose != CadPartPurpose.Printed)
            .Select(x => $"{assembly.Definitions.Single(d => d.Id == x.DefinitionId).Name} [{x.Id:N}]：{(x.Purpose == CadPartPurpose.Purchased ? "外购件/五金" : "参考件")}")
            .ToArray();
        var runtime = new CadDocument(objects, new HashSet<Guid>()) { ProjectId = document.ProjectId, Revision = document.Revision };
        return new DesktopAssemblyPrintSnapshot(document.ProjectId, document.Revision, layoutId, batch, runtime, exclusions);
    }

    private static void ValidatePlatform(CadReferenceWorkspaceSnapshot platform)
    {
        // Each dimension must be finite and lie between 1 and 1000 inclusive. An unbounded
        // platform fails the pattern before any Value is read.
        static bool Valid(double value) => double.IsFinite(value) && value >= 1 && value <= 1000;
        if (platform is not { IsBounded: true } ||
            !Valid(platform.Width!.Value) || !Valid(platform.Depth!.Value) || !Valid(platform.Height!.Value))
            throw new InvalidOperationException("打印批次需要明确有效的目标平台规格。");
    }

    /// <summary>
    /// The plate is centred on the origin in X and Y and rises from Z = 0. For a width of 200,
    /// every vertex needs |X| ≤ 100.001.
    /// </summary>
    private static void ValidateBounds(CadMeshData mesh, CadReferenceWorkspaceSnapshot platform)
    {
        const double tolerance = 0.001;
        if (mesh.Vertices.Any(v =>
                Math.Abs(v.Position.X) > platform.Width!.Value / 2 + tolerance ||
                Math.Abs(v.Position.Y) > platform.Depth!.Value / 2 + tolerance ||
                v.Position.Z < -tolerance || v.Position.Z > platform.Height!.Value + tolerance) ||
            mesh.Vertices.Min(v => v.Position.Z) > tolerance)
            throw new InvalidOperationException("打印姿态超出目标平台或未落台，请调整布局；不能自动缩小零件。");
    }

}
