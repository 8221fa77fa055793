/*
 * Turns a pattern-coaster request into a validated part-set template instance. It evaluates or
 * reuses a model, builds each member mesh from the model's solid, and gates it for watertightness
 * and single connectivity. It then poses the mesh and records dimensions, fingerprints and
 * revisions into a numbers map and an output list. When both a migration method and a previous
 * instance are present, per-role fingerprint changes are gathered into a migration log that is
 * appended to the parameters. Identity reuses the same helpers to re-evaluate a stored instance,
 * compare regenerated member fingerprints with the stored ones, and cache the verdict
 * process-wide.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.PatternCoaster;

public sealed class PatternCoasterGenerator
{
    /// <summary>
    /// Boolean kernel used only by BuildSection, which is why that method alone needs an instance.
    /// </summary>
    readonly DeskPlateBooleanKernel hga;

    public PatternCoasterGenerator(DeskPlateBooleanKernel kernel)
    {
        hga = kernel;
    }

    public static PatternCoasterInputs Inputs(PatternCoasterGenerationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return new PatternCoasterInputs(request.Parameters, null, request.SvgSource, null);
    }

    public static CadPartSetTemplateInstance Generate(PatternCoasterGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        IReadOnlyDictionary<string, TemplateParameterValue> p = request.Parameters;
        // A model already carried by the request is used as is; otherwise it is evaluated through
        // the cache with the request's device and token.
        PatternCoasterModel model = request.Model
            ?? PatternCoasterEvaluator.EvaluateCached(Inputs(request), request.Device, token);
        if (!model.IsValid)
        {
            // The first error-level issue supplies the field, code and message; if there is none,
            // the exception falls back to "b.D", "B-CST-MESH" and the Fail() text.
            PatternCoasterIssue? issue = model.Issues.FirstOrDefault(i => i.Level == "error");
            throw new PatternCoasterGenerationException(issue?.Field ?? "b.D", issue?.Code ?? "B-CST-MESH", issue?.Message ?? Fail());
        }

        token.ThrowIfCancellationRequested();
        // The same rule number is stored as geometry.version, passed to every BuildMember call and
        // handed to the instance constructor, so all three stay in step.
        int rule = PatternCoasterGeometryRules.Current;
        Dictionary<string, double> numbers = new(StringComparer.Ordinal) { ["geometry.version"] = rule };
        IReadOnlyList<double> env = model.EnvelopeSize;
        // The envelope is published under both env.* and envelope.* keys, and only the env set
        // carries z; EnvelopeSize must have at least three entries or indexing throws.
        numbers["env.x"] = env[0]; numbers["env.y"] = env[1]; numbers["env.z"] = env[2];
        numbers["envelope.x"] = env[0]; numbers["envelope.y"] = env[1];
        CadRigidPose placement = model.Placement;
        numbers["place.x"] = placement.Origin.X; numbers["place.y"] = placement.Origin.Y; numbers["place.z"] = placement.Origin.Z;

        // Migration bookkeeping runs only when both a migration method and a previous instance are
        // supplied; either one alone is ignored.
        bool migrating = request.MigrationHow is not null && request.Previous is not null;
        List<CadPartSetTemplateOutput> outs = [];
        Dictionary<string, (string Old, string New, bool SameGeom, int Oldr, int Newr)> growth = new(StringComparer.Ordinal);
        string pose = PatternCoasterParameterResolver.E(p, "out.pose");
        // A missing out.rot parameter means no rotation (0 degrees).
        double rotationDegrees = PatternCoasterParameterResolver.Known(p, "out.rot") ? PatternCoasterParameterResolver.N(p, "out.rot") : 0;
        foreach (string role in model.Members)
        {
            CadMeshData member = BuildMember(model, role, rule, token);
            // One failing member aborts the whole generation, so no partial output list is ever
            // returned.
            if (!MeshPassesGate(member, token))
            {
                throw new PatternCoasterGenerationException("b.D", "B-CST-MESH", Fail());
            }

            // The geometry fingerprint is taken on the unposed member mesh, so placement and print
            // pose do not affect it; the mesh hash below is taken on the posed mesh instead.
            string geometryHash = PlanterGeometry.LocalFingerprint(member);
            CadMeshData posed = DeskPlateGeometryKit.Transform(member, TemplateFrame(model));
            CadRigidPose printFrame = PrintFrame(pose, rotationDegrees);
            // The doubly transformed mesh is only used for print-space bounds; the output stores
            // the posed mesh and the print frame separately.
            CadMeshData transformed = DeskPlateGeometryKit.Transform(posed, printFrame);
            (CadVector3 aMin, CadVector3 aMax) = DeskPlateGeometryKit.Bounds(transformed);
            (CadVector3 svMin, CadVector3 svMax) = DeskPlateGeometryKit.Bounds(member);
            // Keys without .print are extents of the local member mesh, while .print.* keys are
            // extents after the template and print frames are applied.
            numbers[role + ".x"] = svMax.X - svMin.X;
            numbers[role + ".y"] = svMax.Y - svMin.Y;
            numbers[role + ".z"] = svMax.Z - svMin.Z;
            numbers[role + ".print.x"] = aMax.X - aMin.X;
            numbers[role + ".print.y"] = aMax.Y - aMin.Y;
            numbers[role + ".print.z"] = aMax.Z - aMin.Z;
            numbers[role + ".volume"] = PlanterGeometry.Volume(member);
            // Item identity is the core's prepared member identity; a request without one must fail closed.
            if (!request.ItemIds.TryGetValue(role, out Guid itemId) || itemId == Guid.Empty)
            {
                throw new InvalidOperationException("缺少物品身份。");
            }

            string meshHash = CadTemplateInstance.Hash(posed);
            CadPartSetTemplateOutput? prior = request.Previous?.Output(role);
            // A role with no prior output starts at revision 1. Otherwise VersionPlan receives the
            // prior revision (default 1) and a changed flag. That flag compares geometry
            // fingerprints when the prior has one and falls back to comparing mesh hashes; e.g.
            // prior revision 3 with an equal fingerprint passes (3, false).
            int newRevision = prior is null
                ? 1
                : PatternCoasterParameterResolver.VersionPlan(1, false, migrating,
                    new Dictionary<string, (int? Revision, bool Changed)>(StringComparer.Ordinal) { [role] = (prior.Revision ?? 1, prior.GeometryFingerprint != null ? prior.GeometryFingerprint != geometryHash : prior.MeshFingerprint != meshHash) }).Members[role].Item2;
            if (migrating && prior is not null)
            {
                // A missing old fingerprint is logged as an empty string, and the old revision
                // defaults to 1, matching the revision plan above.
                growth[role] = (prior.GeometryFingerprint ?? "", geometryHash, prior.GeometryFingerprint == geometryHash, prior.Revision ?? 1, newRevision);
            }

            // The display name comes from the request when present and non-null, otherwise from
            // RoleName(role, "C").
            outs.Add(new CadPartSetTemplateOutput(role, itemId, request.Names.GetValueOrDefault(role) ?? PatternCoasterTemplateDefinition.RoleName(role, "C"), posed, printFrame, meshHash)
            {
                PrintPose = PatternCoasterTemplateDefinition.PoseKey(pose),
                GeometryFingerprint = geometryHash,
                Revision = newRevision,
            });
        }

        numbers["components"] = model.Components.Count;
        numbers["floor.min"] = model.Floor?.Min ?? 0;
        numbers["full"] = model.Full;
        // A copy of the parameters, so the migration log can be written without touching the
        // request's dictionary.
        Dictionary<string, TemplateParameterValue> writable = p.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        if (migrating)
        {
            // The timestamp is the request's value or the current UTC time to the second with a Z
            // suffix. A previous generator version of zero or below is logged as null.
            PatternCoasterMigration log = new(request.MigrationAt ?? DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                request.MigrationHow!, request.Previous!.GeneratorVersion <= 0 ? null : request.Previous.GeneratorVersion, rule, request.Previous.ResultVersion, request.ResultVersion, growth);
            writable["id.log"] = new TemplateTextValue(PatternCoasterParameterResolver.AppendMigration(writable, log));
        }

        // Notes drop four internal codes, messages over 400 characters and duplicates, and keep at
        // most eight.
        List<string> notes = model.Notes.Where(n => n.Code is not "N-CST-DEF90" and not "N-CST-DORMANT" and not "N-CST-REAL-UNVERIFIED" and not "N-CST-FIXTURE").Select(n => n.Message).Where(n => n.Length <= 400).Distinct().Take(8).ToList();
        // These artifact maps stay empty but still feed both the input fingerprint and the
        // instance.
        Dictionary<string, TemplateTextOutline> textArtifacts = new(StringComparer.Ordinal);
        Dictionary<string, TemplateVectorRegion> vectorArtifacts = new(StringComparer.Ordinal);
        Dictionary<string, TemplateQrCodeSnapshot> qrArtifacts = new(StringComparer.Ordinal);
        Dictionary<string, string>? patchSources = null;
        PatternCoasterSvgResource? resource = PatternCoasterParameterResolver.SvgResource(p);
        // The SVG text is kept only when its content id matches the resource id in the parameters;
        // InputsFromInstance later reads it back by that same id.
        if (resource is not null && request.SvgSource is string source && PatternCoasterParameterResolver.SvgContentId(source) == resource.Id)
        {
            patchSources = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [resource.Id] = source
            };
        }

        (string Role, Guid ItemId)[] inputs = outs.Select(o => (o.Role, o.ItemId)).ToArray();
        // The input fingerprint is computed from the writable parameters, so an appended migration
        // log also changes it.
        CadPartSetTemplateInstance instance = new(request.InstanceId, "decor.pattern-coaster", 1, rule, 1,
            writable, textArtifacts, vectorArtifacts, qrArtifacts, outs, request.Origin, numbers, notes,
            request.SuiteName, CadPartSetTemplateInstance.ComputeInputFingerprint("decor.pattern-coaster", writable, textArtifacts, vectorArtifacts, qrArtifacts, inputs, request.Origin, 1))
        { ResultVersion = request.ResultVersion, PatternSources = patchSources };
        // The instance is validated before return, so an inconsistent instance surfaces as an
        // exception here rather than at a caller.
        instance.Validate();
        return instance;
    }

    public static PatternCoasterInputs InputsFromInstance(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        PatternCoasterSvgResource? resource = PatternCoasterParameterResolver.SvgResource(instance.Parameters);
        // The source is null when no resource is referenced or no stored pattern matches its id.
        string? source = resource is not null && (instance.PatternSources?.TryGetValue(resource.Id, out string? text) ?? false) ? text : null;
        return new PatternCoasterInputs(instance.Parameters, null, source, null);
    }

    public static CadMeshData BuildMember(PatternCoasterModel model, string role, int? rule = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // An undrawable model, a missing solid and an unknown role all raise the same mesh error.
        if (!model.Drawable || model.Solid is not { } solid || model.Member(role) is null)
        {
            throw new PatternCoasterGenerationException("b.D", "B-CST-MESH", Fail());
        }

        token.ThrowIfCancellationRequested();
        // The rule defaults to the current one; Identity passes other rules to rebuild
        // fingerprints under them.
        return PatternCoasterGeometryRules.Variant(rule ?? PatternCoasterGeometryRules.Current, role, solid.Mesh);
    }

    public static CadRigidPose TemplateFrame(PatternCoasterModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return model.Placement;
    }

    public static CadRigidPose PrintFrame(string pose, double rotationDegrees)
    {
        return PatternCoasterTemplateDefinition.PoseFrame(pose, rotationDegrees);
    }

    public static IReadOnlyDictionary<string, CadMeshData>? BuildDiagnostic(PatternCoasterModel model, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Only invalid-but-drawable models with a mesh get a diagnostic; valid models get null.
        if (model.IsValid || !model.Drawable || model.Mesh is null)
        {
            return null;
        }

        token.ThrowIfCancellationRequested();
        return new Dictionary<string, CadMeshData>(StringComparer.Ordinal)
        {
            ["body"] = DeskPlateGeometryKit.Transform(model.Mesh, TemplateFrame(model)),
        };
    }

    public static IReadOnlyList<PatternCoasterSectionPlane> SectionPlanes(PatternCoasterModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        PatternCoasterBody? body = model.Body;
        if (body is null)
        {
            return [];
        }

        // The cup plane sits at the cup's Th0.Y when its result is Ok; otherwise it falls back to
        // 0 and coincides with the mid plane.
        double middle = model.Cup?.R is { Ok: true } cup ? cup.Th0.Y : 0;
        return
        [
            new PatternCoasterSectionPlane("mid", new CadVector3(0, 1, 0), 0, false, 0),
            new PatternCoasterSectionPlane("cup", new CadVector3(0, 1, 0), middle, false, middle),
            new PatternCoasterSectionPlane("plane", new CadVector3(0, 0, 1), body.T / 2, true, body.T / 2),
        ];
    }

    public CadMeshData BuildSection(PatternCoasterModel model, PatternCoasterSectionPlane plane, CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(mesh);
        CadRigidPose pose = model.Placement;
        CadMeshData cutter;
        // For the horizontal plane, the local point (0,0,D) is mapped through the placement and
        // only its z is used. The 8000-wide box above that height removes everything over the cut.
        if (plane.Horizontal)
        {
            CadVector3 point = pose.Point(new CadVector3(0, 0, plane.D));
            double z = point.Z;
            cutter = PlanterGeometry.Box(-4000, 4000, -4000, 4000, z, z + 4000);
        }
        else
        {
            CadVector3 normal = plane.Normal;
            // The plane origin is the normal scaled by D in XY, mapped through the placement.
            CadVector3 origin = pose.Point(new CadVector3(normal.X * plane.D, normal.Y * plane.D, 0));
            // The local box spans y from -4000 to 0, a slab bounded by y = 0. The pose built from
            // the normal and its in-plane perpendicular places that boundary on the section plane.
            CadMeshData local = PlanterGeometry.Box(-4000, 4000, -4000, 0, -4000, 4000);
            CadRigidPose framePose = new(origin, new CadVector3(normal.Y, -normal.X, 0), new CadVector3(normal.X, normal.Y, 0), new CadVector3(0, 0, 1));
            cutter = DeskPlateGeometryKit.Transform(local, framePose);
        }

        try
        {
            // Only InvalidDataException and InvalidOperationException from the kernel become
            // B-CST-BOOLEAN; other exceptions, including cancellation, propagate unchanged.
            return hga.Subtract(mesh, new[] { cutter }, token);
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException)
        {
            throw new PatternCoasterGenerationException("b.D", "B-CST-BOOLEAN", Fail());
        }
    }

    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        try
        {
            // The validator signals failure by throwing InvalidDataException, which the gate turns
            // into false.
            StlMeshValidator.Validate(mesh);
        }
        catch (InvalidDataException)
        {
            return false;
        }

        StlMeshTopologyReport topology = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        // Besides validation, the mesh must have at most one connected component, be watertight
        // and have positive signed volume.
        return topology.ConnectedComponentCount <= 1 && topology.IsWatertight && topology.SignedVolume > 0;
    }

    /// <summary>
    /// A process-wide verdict cache, cleared wholesale once it grows past 512 entries.
    /// </summary>
    static readonly ConcurrentDictionary<string, PatternCoasterIdentityState> IdentityCache = new(StringComparer.Ordinal);

    public static PatternCoasterIdentityState Identity(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        PatternCoasterInputs inputs = InputsFromInstance(instance);
        // The key combines the input fingerprint, the generator version, the per-role geometry
        // fingerprints sorted by role, the SVG content id (or "-") and the rules epoch. A change
        // to any of them forces a fresh decision.
        string key = instance.InputFingerprint + "|" + instance.GeneratorVersion.ToString(CultureInfo.InvariantCulture) + "|" +
            string.Join(",", instance.Outputs.OrderBy(o => o.Role, StringComparer.Ordinal).Select(o => o.Role + ":" + o.GeometryFingerprint)) +
            "|" + (inputs.SvgSource is null ? "-" : PatternCoasterParameterResolver.SvgContentId(inputs.SvgSource)) +
            "|" + PatternCoasterGeometryRules.Epoch.ToString(CultureInfo.InvariantCulture);
        if (IdentityCache.TryGetValue(key, out PatternCoasterIdentityState? cached))
        {
            return cached;
        }

        PatternCoasterModel? model = null;
        // Cast and missing-key failures during evaluation leave the model null, which marks the
        // generator as not intact; other exceptions propagate.
        try { model = PatternCoasterEvaluator.EvaluateCached(inputs, null); }
        catch (Exception exception) when (exception is InvalidCastException or KeyNotFoundException) { }

        bool generatorIntact = model is not null && model.IsValid;
        IReadOnlyDictionary<string, string> stored = instance.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        // IdentityDecide receives a callback that rebuilds every member's fingerprint under a
        // given rule. The callback returns null when there is no model or a member cannot be
        // built.
        PatternCoasterIdentityState decided = PatternCoasterParameterResolver.IdentityDecide(
            instance.GeneratorVersion, generatorIntact, stored, rule =>
            {
                if (model is null)
                {
                    return null;
                }

                try
                {
                    return model.Members.ToDictionary(r => r, r => PlanterGeometry.LocalFingerprint(BuildMember(model, r, rule)), StringComparer.Ordinal);
                }
                catch (PatternCoasterGenerationException)
                {
                    return null;
                }
            });
        // An invalid verdict caused by a missing SVG is relabelled with the resource's name, or
        // its id when the name is empty.
        if (decided.State == "invalid" && model?.Issues.FirstOrDefault(i => i.Proto == "svgMissing") is not null)
        {
            PatternCoasterSvgResource? resource = PatternCoasterParameterResolver.SvgResource(instance.Parameters);
            decided = decided with { Reason = "id.why.resource", Detail = resource is not null ? (resource.Name.Length > 0 ? resource.Name : resource.Id) : "" };
        }

        if (IdentityCache.Count > 512)
        {
            IdentityCache.Clear();
        }

        IdentityCache[key] = decided;
        return decided;
    }

    public static string Fail()
    {
        // A fixed user-facing message, used as the fallback text for every mesh and boolean
        // failure in this class.
        return "图案杯垫实体未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸后重试。";
    }
}
