/*
 * Turns an evaluated flower frog model into a part-set template instance. Each member mesh is
 * built from the model body and must pass a closed, single-solid, positive-volume check. It is
 * then placed in the template frame and the print frame, measured, fingerprinted, and given a
 * revision by comparing it with the previous instance's output for that role. The class also
 * provides section cuts made by subtracting a large box through the boolean kernel, a diagnostic
 * body mesh for invalid but drawable models, the standard section planes, and an identity
 * decision. That decision is cached in a static dictionary shared by all callers.
 */
using System.Collections.Concurrent;
using System.Globalization;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.FlowerFrog;

/// <summary>
/// Only BuildSection uses the injected kernel; every other member is static and needs no instance.
/// </summary>
public sealed class FlowerFrogGenerator(DeskPlateBooleanKernel kernel)
{
    /// <summary>
    /// Process-wide cache of identity decisions, keyed by the string composed in Identity; it is
    /// emptied wholesale once it holds more than 512 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, FlowerFrogIdentityState> IdentityCache =
        new(StringComparer.Ordinal);

    private readonly DeskPlateBooleanKernel _kernel = kernel;

    public static CadPartSetTemplateInstance Generate(
        FlowerFrogGenerationRequest request,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var parameters = request.Parameters;
        // A model already on the request is reused as is; otherwise the parameters are evaluated
        // through the evaluator's cached path with the request's device.
        var model = request.Model
            ?? FlowerFrogEvaluator.EvaluateCached(parameters, request.Device, null, token);
        if (!model.IsValid)
        {
            // Only the first issue is reported; an invalid model with no issues falls back to the
            // generic mesh failure code and message.
            var issue = model.Issues.Count > 0
                ? model.Issues[0]
                : new TemplateValidationIssue("p.D", "B-FFG-MESH", Fail());
            throw new FlowerFrogGenerationException(issue.ParameterId, issue.Code, issue.Message);
        }
        token.ThrowIfCancellationRequested();

        // The same rule value is stored as a scalar, selects each member's geometry variant, and
        // is passed as the generator version for the migration record and the instance.
        var rule = FlowerFrogGeometryRules.Current;
        var scalars = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["geometry.version"] = rule,
        };
        // Envelope indices 0 to 2 are x, y and z; the x and y values are also written under the
        // envelope.* keys.
        var env = model.EnvelopeSize;
        scalars["env.x"] = env[0];
        scalars["env.y"] = env[1];
        scalars["env.z"] = env[2];
        scalars["envelope.x"] = env[0];
        scalars["envelope.y"] = env[1];
        var placement = model.Placement;
        scalars["place.x"] = placement.Origin.X;
        scalars["place.y"] = placement.Origin.Y;
        scalars["place.z"] = placement.Origin.Z;
        // A migration entry is recorded only when the request has both a migration reason and a
        // previous instance.
        var secondMigration = request.MigrationHow is not null
            && request.Previous is not null;
        var outputs = new List<CadPartSetTemplateOutput>();
        var migrationMembers = new Dictionary<string, (string PreviousFingerprint, string CurrentFingerprint, bool Unchanged, int PreviousRevision, int Revision)>(StringComparer.Ordinal);
        var pose = FlowerFrogParameterResolver.E(parameters, "o.pose");
        // The heading falls back to 0 degrees when o.rot is not a known parameter.
        var heading = FlowerFrogParameterResolver.Known(parameters, "o.rot")
            ? FlowerFrogParameterResolver.N(parameters, "o.rot")
            : 0d;
        foreach (var role in model.Members)
        {
            var local = BuildMember(model, role, rule, token);
            // A single failing member aborts the whole generation, so no partial set of outputs is
            // returned.
            if (!MeshPassesGate(local, token))
            {
                throw new FlowerFrogGenerationException(
                    "p.D",
                    "B-FFG-MESH",
                    Fail());
            }
            // The geometry fingerprint is taken from the untransformed mesh, so placement does not
            // affect it, while the mesh fingerprint below hashes the placed mesh, which does.
            var localFingerprint = PlanterGeometry.LocalFingerprint(local);
            var knit = DeskPlateGeometryKit.Transform(local, TemplateFrame(model));
            // The print-frame copy is used only for the print extents; the output stores the
            // template-frame mesh together with the print frame.
            var print = DeskPlateGeometryKit.Transform(knit, PrintFrame(pose, heading));
            var (printMin, printMax) = DeskPlateGeometryKit.Bounds(print);
            var (localMin, localMax) = DeskPlateGeometryKit.Bounds(local);
            // Extents are max minus min on each axis, for example X from -20 to 35 gives 55;
            // volume is taken from the local mesh.
            scalars[$"{role}.x"] = localMax.X - localMin.X;
            scalars[$"{role}.y"] = localMax.Y - localMin.Y;
            scalars[$"{role}.z"] = localMax.Z - localMin.Z;
            scalars[$"{role}.print.x"] = printMax.X - printMin.X;
            scalars[$"{role}.print.y"] = printMax.Y - printMin.Y;
            scalars[$"{role}.print.z"] = printMax.Z - printMin.Z;
            scalars[$"{role}.volume"] = PlanterGeometry.Volume(local);
            // Every role needs a caller-supplied, non-empty item id, otherwise generation stops.
            if (!request.ItemIds.TryGetValue(role, out var itemId) || itemId == Guid.Empty)
            {
                throw new InvalidOperationException("缺少物品身份。");
            }
            var meshFingerprint = CadTemplateInstance.Hash(knit);
            var previousOutput = request.Previous?.Output(role);
            var memberRevision = 1;
            // With no previous output the revision stays 1. Otherwise, change is judged by the
            // stored geometry fingerprint when present, else by the mesh fingerprint. The
            // resolver's To value for the role becomes the new revision.
            if (previousOutput is not null)
            {
                var versionPlan = FlowerFrogParameterResolver.VersionPlan(
                    1,
                    false,
                    secondMigration,
                    new Dictionary<string, (int? PreviousRevision, bool Changed)>(StringComparer.Ordinal)
                    {
                        [role] = (
                            previousOutput.Revision ?? 1,
                            previousOutput.GeometryFingerprint is { } previousFingerprint
                                ? previousFingerprint != localFingerprint
                                : previousOutput.MeshFingerprint != meshFingerprint),
                    });
                memberRevision = versionPlan.Members[role].To;
            }
            // Unchanged compares the stored geometry fingerprint directly with the new one, so an
            // absent stored fingerprint never counts as unchanged.
            if (secondMigration && previousOutput is not null)
            {
                migrationMembers[role] = (
                    previousOutput.GeometryFingerprint ?? "",
                    localFingerprint,
                    previousOutput.GeometryFingerprint == localFingerprint,
                    previousOutput.Revision ?? 1,
                    memberRevision);
            }
            // The display name prefers the request's name for the role, falling back to the
            // style-specific role name.
            outputs.Add(new CadPartSetTemplateOutput(
                role,
                itemId,
                request.Names.GetValueOrDefault(role)
                    ?? FlowerFrogTemplateDefinition.RoleName(role, model.Style),
                knit,
                PrintFrame(pose, heading),
                meshFingerprint)
            {
                PrintPose = FlowerFrogTemplateDefinition.PoseKey(pose),
                GeometryFingerprint = localFingerprint,
                Revision = memberRevision,
            });
        }
        // Plate and path scalars are written only when the model has those parts, so consumers
        // must tolerate missing keys.
        if (model.Plate is { } plate)
        {
            scalars["holes"] = plate.Holes.Count;
            scalars["plate.t"] = plate.T;
            scalars["plate.d"] = plate.D;
        }
        if (model.Path is { } path)
        {
            scalars["path.plate.s0"] = path.PlateTravel;
            scalars["path.stem.s0"] = path.StemTravel;
        }
        // A new dictionary is built so the migration log entry can be added without altering the
        // request's parameters.
        var properties = parameters.ToDictionary(
            item => item.Key,
            item => item.Value,
            StringComparer.Ordinal);
        if (secondMigration)
        {
            // Without a supplied time, the current UTC time is formatted with a literal Z. A
            // previous generator version of 0 or less is recorded as null.
            var migration = new FlowerFrogMigration(
                request.MigrationAt ?? DateTimeOffset.UtcNow.ToString(
                    "yyyy-MM-dd'T'HH:mm:ss'Z'",
                    CultureInfo.InvariantCulture),
                request.MigrationHow!,
                request.Previous!.GeneratorVersion > 0 ? request.Previous.GeneratorVersion : null,
                rule,
                request.Previous.ResultVersion,
                request.ResultVersion,
                migrationMembers);
            properties["id.log"] = new TemplateTextValue(
                FlowerFrogParameterResolver.AppendMigration(properties, migration));
        }
        // Four note codes are dropped, along with messages longer than 400 characters and
        // duplicates; at most the first eight remaining messages are kept, in order.
        var notes = model.Notes
            .Where(note => note.Code is not ("N-FFG-DEF90" or "N-FFG-DORMANT"
                or "N-FFG-REAL-UNVERIFIED" or "N-FFG-FIXTURE"))
            .Select(note => note.Message)
            .Where(text => text.Length <= 400)
            .Distinct()
            .Take(8)
            .ToList();
        // The input fingerprint is computed from the same properties and role/item pairs as the
        // instance. A migration log entry therefore changes it.
        var output = new CadPartSetTemplateInstance(
            request.InstanceId,
            "garden.flower-frog",
            1,
            rule,
            1,
            properties,
            new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal),
            new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal),
            new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal),
            outputs,
            request.Origin,
            scalars,
            notes,
            request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint(
                "garden.flower-frog",
                properties,
                new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal),
                new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal),
                new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal),
                outputs.Select(output => (output.Role, output.ItemId)).ToArray(),
                request.Origin,
                1))
        {
            ResultVersion = request.ResultVersion,
        };
        // The finished instance is checked before being returned.
        output.Validate();
        return output;
    }

    public static CadMeshData BuildMember(
        FlowerFrogModel model,
        string role,
        int? rule = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Every role is built from the same body mesh. The role must exist in the model, and the
        // rule and role together choose the variant.
        if (!model.Drawable || model.Body is not { } body
            || model.Member(role) is null)
        {
            throw new FlowerFrogGenerationException(
                "p.D", "B-FFG-MESH", Fail());
        }
        token.ThrowIfCancellationRequested();
        // When no rule is given, the current rule is used, which is how Generate and Identity can
        // rebuild members under an older rule.
        return FlowerFrogGeometryRules.Variant(
            rule ?? FlowerFrogGeometryRules.Current, role, body.Mesh);
    }

    /// <summary>
    /// Generation, diagnostics and section cutting all share the model's placement as the template
    /// frame.
    /// </summary>
    public static CadRigidPose TemplateFrame(FlowerFrogModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return model.Placement;
    }

    public static CadRigidPose PrintFrame(string pose, double rotationDegrees)
        => FlowerFrogTemplateDefinition.PoseFrame(pose, rotationDegrees);

    /// <summary>
    /// A value is returned only when the ring is enabled and a ring outline exists; it is the first
    /// item of the margin check against the plate outline.
    /// </summary>
    public static double? Overhang(FlowerFrogModel model)
    {
        var plate = model.Plate;
        return plate is { RingOn: true, RingO: { } ring }
            ? FlowerFrogShapes.InMargin(ring, plate.Plate).Item1
            : null;
    }

    public static IReadOnlyDictionary<string, CadMeshData>? BuildDiagnostic(
        FlowerFrogModel model,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Diagnostics are offered only for models that are invalid yet still drawable with a body;
        // valid models go through Generate instead.
        if (model.IsValid || !model.Drawable || model.Body is not { } body)
        {
            return null;
        }
        token.ThrowIfCancellationRequested();
        return new Dictionary<string, CadMeshData>(StringComparer.Ordinal)
        {
            ["body"] = DeskPlateGeometryKit.Transform(body.Mesh, TemplateFrame(model)),
        };
    }

    public static IReadOnlyList<FlowerFrogSectionPlane> SectionPlanes(FlowerFrogModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.Plate is not { } plate)
        {
            return [];
        }
        // The hole plane's offset is the stem hole's Y plus the stem reference's Oy when that
        // reference is known. For example, hole Y 12 with Oy 1.5 gives 13.5. Without a hole it is
        // 0.
        var y = model.Stem.Hole is { } hole
            ? hole.Y + (model.References?.Stem.Known == true ? model.References.Stem.Oy : 0d)
            : 0d;
        // Two vertical cuts normal to Y, at 0 and at the hole offset, and one horizontal cut at
        // half the plate thickness.
        return
        [
            new FlowerFrogSectionPlane(
                "mid", new CadVector3(0d, 1d, 0d), 0d, false, 0d),
            new FlowerFrogSectionPlane(
                "hole", new CadVector3(0d, 1d, 0d), y, false, y),
            new FlowerFrogSectionPlane(
                "top", new CadVector3(0d, 0d, 1d), plate.T / 2d, true, plate.T / 2d),
        ];
    }

    public CadMeshData BuildSection(
        FlowerFrogModel model,
        FlowerFrogSectionPlane plane,
        CadMeshData mesh,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(mesh);
        var pose = TemplateFrame(model);
        CadMeshData cutter;
        if (plane.Horizontal)
        {
            // The plane height is mapped through the template frame, and the cutter is a box
            // rising 4000 units from that height, so subtraction removes everything above the
            // section.
            var local = pose.Point(new CadVector3(0d, 0d, plane.D));
            cutter = PlanterGeometry.Box(
                -4000d, 4000d, -4000d, 4000d, local.Z, local.Z + 4000d);
        }
        else
        {
            var normal = plane.Normal;
            var point = pose.Point(new CadVector3(
                normal.X * plane.D,
                normal.Y * plane.D,
                0d));
            // The half box covers only negative local y. The pose places it at the mapped plane
            // point with the plane normal as one axis, so subtraction removes material on one side
            // of the plane.
            var halfPlane =
                PlanterGeometry.Box(-4000, 4000, -4000, 0, -4000, 4000);
            var rotation = new CadRigidPose(
                point,
                new CadVector3(normal.Y, -normal.X, 0d),
                new CadVector3(normal.X, normal.Y, 0d),
                new CadVector3(0d, 0d, 1d));
            cutter = DeskPlateGeometryKit.Transform(halfPlane, rotation);
        }
        try
        {
            // Only invalid-data and invalid-operation failures from the kernel become the boolean
            // error code; other exceptions, including cancellation, propagate unchanged.
            return _kernel.Subtract(mesh, [cutter], token);
        }
        catch (Exception exception) when (
            exception is InvalidDataException or InvalidOperationException)
        {
            throw new FlowerFrogGenerationException(
                "p.D", "B-FFG-BOOLEAN", Fail());
        }
    }

    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        try
        {
            // A structural validation failure returns false rather than throwing, so callers get a
            // plain yes or no.
            StlMeshValidator.Validate(mesh);
        }
        catch (InvalidDataException)
        {
            return false;
        }
        var report = StlMeshAdvancedRepair.AnalyzeReadOnly(
            mesh, progress: null, token);
        // The mesh must be one connected, watertight solid with positive signed volume, which also
        // rejects inside-out meshes.
        return report.ConnectedComponentCount <= 1
            && report.IsWatertight
            && report.SignedVolume > 0d;
    }

    public static FlowerFrogIdentityState Identity(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // The key joins the input fingerprint, the generator version, the role:fingerprint pairs
        // sorted by role, and the geometry rules epoch, so a change in any of them forces a new
        // decision.
        var key = instance.InputFingerprint + "|" + instance.GeneratorVersion.ToString(
            CultureInfo.InvariantCulture)
            + "|"
            + string.Join(",", instance.Outputs
                .OrderBy(output => output.Role, StringComparer.Ordinal)
                .Select(output => output.Role + ":" + output.GeometryFingerprint))
            + "|"
            + FlowerFrogGeometryRules.Epoch.ToString(CultureInfo.InvariantCulture);
        if (IdentityCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        FlowerFrogModel? model = null;
        try
        {
            // Evaluation failures of these two kinds leave the model null, and the instance is
            // then judged not drawable.
            model = FlowerFrogEvaluator.EvaluateCached(instance.Parameters);
        }
        catch (Exception exception) when (
            exception is InvalidCastException or KeyNotFoundException)
        {
        }
        var drawable = model is not null && model.IsValid;
        var stored = instance.Outputs.ToDictionary(
            output => output.Role,
            output => output.GeometryFingerprint,
            StringComparer.Ordinal);
        var result = FlowerFrogParameterResolver.IdentityDecide(
            instance.GeneratorVersion,
            drawable,
            stored,
            rule =>
            {
                if (model is null)
                {
                    return null;
                }
                try
                {
                    return model.Members.ToDictionary(
                        role => role,
                        role => PlanterGeometry.LocalFingerprint(
                            BuildMember(model, role, rule)),
                        StringComparer.Ordinal);
                }
                catch (FlowerFrogGenerationException)
                {
                    return null;
                }
            });
        // The cache is cleared before insertion only once it exceeds 512 entries, so it can
        // briefly hold 513.
        if (IdentityCache.Count > 512)
        {
            IdentityCache.Clear();
        }
        IdentityCache[key] = result;
        return result;
    }
    /// <summary>
    /// Shared message for every mesh and boolean failure raised by this generator.
    /// </summary>
    public static string Fail()
        => "插花定位盘实体未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸后重试。";
}
