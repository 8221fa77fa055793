using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.PictureFrame;

// Deterministic generation of a bound picture-frame instance: validate the
// resolved evaluation, turn its members into outputs in member order and
// record the geometry summaries. Inspect and Preview are views of the same
// evaluation object, never derivations of each other.
public sealed class PictureFrameGenerator
{
    private readonly DeskPlateBooleanKernel booleanKernel;
    public PictureFrameGenerator(DeskPlateBooleanKernel kernel) { booleanKernel = kernel; }

    public static CadPartSetTemplateInstance Generate(
        PictureFrameGenerationRequest request,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var parameters = request.Parameters;
        // Reuse the evaluation object the caller already holds; only without
        // one is the (cached) evaluation computed here.
        var model = request.Model
            ?? PictureFrameEvaluator.EvaluateCached(parameters, request.Device,
                token: token);
        if (!model.IsValid)
        {
            // An invalid model without listed issues still reports the generic mesh failure rather
            // than throwing without a code.
            var first = model.Issues.Count > 0
                ? model.Issues[0]
                : new TemplateValidationIssue("ph.w", "B-PFR-MESH", Fail());
            throw new PictureFrameGenerationException(first.ParameterId, first.Code, first.Message);
        }

        token.ThrowIfCancellationRequested();
        var members = model.Members;

        // Exactly one distinct, non-empty item id per member role.
        if (request.ItemIds.Count != members.Count
            || members.Any(role => !(request.ItemIds.TryGetValue(role, out var id)
                && id != Guid.Empty))
            || request.ItemIds.Values.Distinct().Count() != request.ItemIds.Count)
        {
            throw new PictureFrameGenerationException(
                "use", "B-PFR-MEMBERS", PictureFrameParameterResolver.Phrase("B-PFR-MEMBERS"));
        }

        var rule = PictureFrameGeometryRules.Current;
        var summaries = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["geometry.version"] = rule,
        };
        var envelope = model.EnvelopeSize;
        summaries["env.x"] = envelope[0];
        summaries["env.y"] = envelope[1];
        summaries["env.z"] = envelope[2];
        // The envelope X and Y appear under both key spellings with the same values.
        summaries["envelope.x"] = envelope[0];
        summaries["envelope.y"] = envelope[1];
        var placement = model.Placement;
        summaries["place.x"] = placement.Origin.X;
        summaries["place.y"] = placement.Origin.Y;
        summaries["place.z"] = placement.Origin.Z;
        // A migration carries the previous per-member fingerprints for the
        // log entry.
        var migrating = request.MigrationHow != null && request.Previous != null;
        var outputs = new List<CadPartSetTemplateOutput>();
        var migration = new Dictionary<string,
            (string LastFingerprint, string Summary, bool IdentityPreserved,
                int OldRevision, int NewRevision)>(StringComparer.Ordinal);
        foreach (var role in members)
        {
            var local = BuildMember(model, role, rule, token);
            // The gate runs on the local mesh before any transform; a member that fails aborts the
            // whole generation, so no partial output list is returned.
            if (!MeshPassesGate(local, token))
            {
                throw new PictureFrameGenerationException(
                    "ph.w", "B-PFR-MESH", Fail());
            }

            // Geometry independence: the geometry fingerprint covers the
            // local shape alone, never the position or the print placement.
            var geometry = PlanterGeometry.LocalFingerprint(local);
            var shape = DeskPlateGeometryKit.Transform(local,
                TemplateFrame(model, role));
            var printFrame = PrintFrame(model, role);
            // The print bounds are taken after both transforms, so print.x/y/z describe the member
            // as oriented for printing, while the plain x/y/z come from the untransformed local
            // mesh.
            var (printMin, printMax) = DeskPlateGeometryKit.Bounds(
                DeskPlateGeometryKit.Transform(shape, printFrame));
            var (localMin, localMax) = DeskPlateGeometryKit.Bounds(local);
            // Sizes are measured on the local mesh and in the print frame.
            summaries[role + ".x"] = localMax.X - localMin.X;
            summaries[role + ".y"] = localMax.Y - localMin.Y;
            summaries[role + ".z"] = localMax.Z - localMin.Z;
            summaries[role + ".print.x"] = printMax.X - printMin.X;
            summaries[role + ".print.y"] = printMax.Y - printMin.Y;
            summaries[role + ".print.z"] = printMax.Z - printMin.Z;
            summaries[role + ".volume"] = PlanterGeometry.Volume(local);

            // The mesh fingerprint is taken on the placed shape, unlike the geometry fingerprint,
            // so moving the instance changes it without changing the geometry fingerprint.
            var meshFingerprint = CadTemplateInstance.Hash(shape);
            var previous = request.Previous?.Output(role);
            // A member without a previous output always starts at revision 1; otherwise the
            // revision plan decides from the stored revision (1 when absent) and whether the
            // geometry changed.
            var revision = previous == null
                ? 1
                : PictureFrameParameterResolver.VersionPlan(1, false, migrating,
                    new Dictionary<string, (int?,
                        bool GeometryChanged)>(StringComparer.Ordinal)
                    {
                        // A member with no stored geometry fingerprint falls back to comparing
                        // mesh fingerprints, which also change when the template frame moves, so a
                        // pure placement change can still count as a geometry change.
                        [role] = (previous.Revision ?? 1,
                            previous.GeometryFingerprint != null
                                ? previous.GeometryFingerprint != geometry
                                : previous.MeshFingerprint != meshFingerprint),
                    }).Members[role].TagTo;
            if (migrating && previous != null)
            {
                // With no stored geometry fingerprint the first field is empty, so
                // IdentityPreserved is false even when the new geometry matches.
                migration[role] = (previous.GeometryFingerprint ?? "",
                    geometry,
                    previous.GeometryFingerprint == geometry,
                    previous.Revision ?? 1, revision);
            }

            // The PrintPose is the print-pose key of the member's pose.
            var printPose = model.PoseOf(role);
            outputs.Add(new CadPartSetTemplateOutput(
                role,
                request.ItemIds[role],
                request.Names.GetValueOrDefault(role)
                    ?? PictureFrameTemplateDefinition.RoleName(role, model.Style),
                shape,
                printFrame,
                meshFingerprint)
            {
                PrintPose = PictureFrameTemplateDefinition.PoseKey(role, printPose),
                GeometryFingerprint = geometry,
                Revision = revision,
            });
        }

        // The photo opening W/H, the window aperture W/H, the outer W/H and
        // the coverage minimum are summarized once.
        if (model.Dims != null)
        {
            summaries["photo.w"] = model.Dims.W;
            summaries["photo.h"] = model.Dims.H;
            summaries["window.w"] = model.Dims.Win.W;
            summaries["window.h"] = model.Dims.Win.H;
            summaries["outer.w"] = model.Dims.Wo;
            summaries["outer.h"] = model.Dims.Ho;

            if (model.Cover is { } cover)
            {
                summaries["mask.min"] = cover.Min;
            }
        }

        var parametersOut = parameters.ToDictionary(
            p => p.Key, p => p.Value, StringComparer.Ordinal);
        // The migration log entry is written into the output parameters before the input
        // fingerprint is computed, so the log becomes part of the instance's input identity.
        if (migrating && request.Previous is { } prior)
        {
            var entry = new PictureFrameMigration(
                request.MigrationAt
                    ?? DateTimeOffset.UtcNow.ToString(
                        "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                request.MigrationHow,
                prior.GeneratorVersion > 0
                    ? prior.GeneratorVersion : (int?)null,
                rule, prior.ResultVersion, request.ResultVersion, migration);
            parametersOut["id.log"] = new TemplateTextValue(
                PictureFrameParameterResolver.AppendMigration(parametersOut, entry));
        }

        var qualitySummary = model.Notes
            .Where(n => n.Code is not ("N-PFR-DEF90" or "N-PFR-DORMANT"
                or "N-PFR-REAL-UNVERIFIED" or "N-PFR-FIXTURE"))
            .Select(n => n.Message).Where(text => text.Length <= 400)
            .Distinct().Take(8).ToList();
        var instanceId = request.InstanceId;
        // The input fingerprint includes the role and item id order, so reordering members changes
        // the fingerprint.
        var outputOrder = outputs.Select(o => (o.Role, o.ItemId)).ToArray();
        var instance = new CadPartSetTemplateInstance(
            instanceId,
            "decor.picture-frame",
            1,
            rule,
            1,
            parametersOut,
            new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal),
            new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal),
            new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal),
            outputs,
            request.Origin,
            summaries,
            qualitySummary,
            request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint(
                "decor.picture-frame",
                parametersOut,
                new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal),
                new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal),
                new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal),
                outputOrder, request.Origin, 1))
        {
            ResultVersion = request.ResultVersion,
        };
        instance.Validate();
        return instance;
    }

    // One member's own local-frame mesh at the given geometry rule (the
    // current rule by default).
    public static CadMeshData BuildMember(
        PictureFrameModel model, string role, int? rule = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.Drawable || model.Dims is not { } dims
            || model.Member(role) is not { } member)
        {
            throw new PictureFrameGenerationException("ph.w", "B-PFR-MESH", Fail());
        }

        token.ThrowIfCancellationRequested();
        var generated = rule ?? PictureFrameGeometryRules.Current;
        // At the current rule the member's own mesh is reused outright.
        if (generated == PictureFrameGeometryRules.Current)
        {
            // Returning the stored mesh means a model evaluated under one rule serves its cached
            // mesh for whatever rule is current now; only other rules rebuild from the dimensions.
            return member.Mesh;
        }

        var solid = PictureFrameSolid.BuildRole(dims, role, model.Fixture, token);
        return PictureFrameGeometryRules.Variant(generated, role,
            PictureFrameSolid.ToModel(solid.Mesh, role == "base"));
    }

    // The document frame a member's local mesh renders under: the member's
    // local pose composed with the model placement.
    public static CadRigidPose TemplateFrame(PictureFrameModel model, string role)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The member's own use pose wins; without one the pose is derived from the dimensions, and
        // with neither the identity pose is used.
        var local = model.Member(role)?.UsePose
            ?? (model.Dims != null
                ? PictureFrameSolid.UsePose(model.Dims, role)
                : CadRigidPose.Identity);
        return model.Placement.Compose(local);
    }

    // The print frame of a member: its print pose relative to its template
    // frame, without translation.
    public static CadRigidPose PrintFrame(PictureFrameModel model, string role)
    {
        ArgumentNullException.ThrowIfNull(model);
        return PictureFrameTemplateDefinition.PoseFrame(role, model.PoseOf(role))
            .Compose(TemplateFrame(model, role).Inverse()) with { Origin = CadVector3.Zero };
    }

    // Zero-mutation diagnostic construction for an invalid evaluation:
    // every drawable member's local mesh placed through its own frame.
    // Null means no diagnostic is offered — a valid or undrawable
    // evaluation.
    public static IReadOnlyDictionary<string, CadMeshData>? BuildDiagnostic(
        PictureFrameModel model, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.IsValid || !model.Drawable)
        {
            return null;
        }

        token.ThrowIfCancellationRequested();
        return model.Members
            .Where(r => model.Member(r) != null)
            .ToDictionary(r => r, r => DeskPlateGeometryKit.Transform(
                model.Member(r)!.Mesh, TemplateFrame(model, r)), StringComparer.Ordinal);
    }

    // The fixed section planes for view evidence; none without dimensions.
    public static IReadOnlyList<PictureFrameSectionPlane> SectionPlanes(PictureFrameModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.Dims is not { } d)
        {
            return Array.Empty<PictureFrameSectionPlane>();
        }

        return
        [
            new PictureFrameSectionPlane("mid", new CadVector3(1, 0, 0), 0d),
            new PictureFrameSectionPlane("rail", new CadVector3(1, 0, 0), d.Xs),
            new PictureFrameSectionPlane("cross", new CadVector3(0, 0, -1), 0d),
            new PictureFrameSectionPlane("plane", new CadVector3(0, 1, 0),
                d.ZP0 + d.Sd / 2),
        ];
    }

    // One render-only section mesh: the mesh minus a large half-space slab
    // laid on the section plane in the frame member's template frame.
    public CadMeshData BuildSection(
        PictureFrameModel model, PictureFrameSectionPlane plane,
        CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(mesh);
        var frame = TemplateFrame(model, "frame");
        var wx = frame.Direction(plane.Normal);
        var origin = frame.Point(new CadVector3(
            plane.Normal.X * plane.D, plane.Normal.Y * plane.D,
            plane.Normal.Z * plane.D));
        // The box spans Y from -4000 to 0, so after the transform it fills the half-space on the
        // negative side of the plane normal, which is what gets cut away.
        var box = PlanterGeometry.Box(-4000, 4000, -4000, 0, -4000, 4000);
        // The helper axis switches to X when the normal is within about 25 degrees of Z, keeping
        // the cross product away from zero length.
        var axisX = Normalize(Cross(Math.Abs(wx.Z) < 0.9
            ? new CadVector3(0, 0, 1) : new CadVector3(1, 0, 0), wx));
        // With wx and axisX unit and perpendicular, this cross product is already unit length and
        // completes a right-handed basis.
        var axisZ = Cross(axisX, wx);
        var slab = DeskPlateGeometryKit.Transform(box,
            new CadRigidPose(origin, axisX, wx, axisZ));
        try
        {
            return booleanKernel.Subtract(mesh, [slab], token);
        }
        catch (Exception ex) when (ex is InvalidDataException
            or InvalidOperationException)
        {
            throw new PictureFrameGenerationException(
                "ph.w", "B-PFR-BOOLEAN", Fail());
        }
    }

    private static CadVector3 Cross(CadVector3 a, CadVector3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    private static CadVector3 Normalize(CadVector3 v)
    {
        var length = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        // A zero vector is returned unchanged rather than dividing by zero.
        return length > 0 ? new CadVector3(
            v.X / length, v.Y / length, v.Z / length) : v;
    }

    // The local member passes the zero-mutation candidate gate: the
    // supported STL grammar, a repair-free structural check reporting at
    // most one connected component and a watertight surface, and a
    // positive signed volume.
    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        try
        {
            StlMeshValidator.Validate(mesh);
        }
        catch (InvalidDataException)
        {
            return false;
        }

        var report = StlMeshAdvancedRepair.AnalyzeReadOnly(
            mesh, cancellationToken: token);
        // More than one component, an open surface or a zero or negative signed volume each fail
        // the gate; a grammar failure returns false instead of throwing.
        return report.ConnectedComponentCount <= 1 && report.IsWatertight
            && report.SignedVolume > 0;
    }

    // The whole-output identity state, decided without mutation from the
    // input fingerprint, the generator version, the stored per-member
    // geometry fingerprints and the geometry rule epoch.
    private static readonly ConcurrentDictionary<string, PictureFrameIdentityState> IdentityCache = new(StringComparer.Ordinal);

    public static PictureFrameIdentityState Identity(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // Memo for repeated identity checks of an unchanged instance and rule.
        var key = string.Concat(new[]
        {
            instance.InputFingerprint, "|",
            instance.GeneratorVersion.ToString(CultureInfo.InvariantCulture), "|",
            string.Join(",", instance.Outputs.OrderBy(o => o.Role, StringComparer.Ordinal)
                .Select(o => o.Role + ":" + o.GeometryFingerprint)), "|",
            PictureFrameGeometryRules.Epoch.ToString(CultureInfo.InvariantCulture),
        });
        if (IdentityCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        PictureFrameModel? model = null;
        try
        {
            model = PictureFrameEvaluator.EvaluateCached(instance.Parameters);
        }
        catch (Exception ex) when (ex is InvalidCastException or
            KeyNotFoundException)
        {
            // Removed or wrongly-typed evaluation parameters keep their own
            // validation refusal; a still-valid identity does not compare
            // stored mesh bytes to an absent evaluation.
        }

        // A model that failed to evaluate counts as invalid, and the rebuild callback below then
        // returns null instead of fingerprints.
        var valid = model != null && model.IsValid;
        var stored = instance.Outputs.ToDictionary(o => o.Role,
            o => o.GeometryFingerprint, StringComparer.Ordinal);
        var decision = PictureFrameParameterResolver.IdentityDecide(
            instance.GeneratorVersion, valid, stored,
            rule =>
            {
                if (model == null)
                {
                    return null;
                }

                try
                {
                    return model.Members.ToDictionary(r => r, r => PlanterGeometry.LocalFingerprint(
                        BuildMember(model, r, rule)), StringComparer.Ordinal);
                }
                catch (PictureFrameGenerationException)
                {
                    return null;
                }
            });
        // Clearing everything past 512 entries bounds the memo's size; a lost entry only costs a
        // recompute.
        if (IdentityCache.Count > 512)
        {
            IdentityCache.Clear();
        }

        // Concurrent callers may compute the same key twice; the last write simply replaces an
        // equal decision.
        IdentityCache[key] = decision;
        return decision;
    }

    public static string Fail() =>
        PictureFrameParameterResolver.Phrase("B-PFR-MESH");
}
