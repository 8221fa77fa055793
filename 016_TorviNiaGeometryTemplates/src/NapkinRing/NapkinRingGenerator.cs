namespace TorviNia.Geometry.Templates.NapkinRing;

using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CadModels = TorviNia.Core.Models;
using Core = TorviNia.Core.Templates;
using Planter = TorviNia.Geometry.Templates.Planter;
using Solid = TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// The napkin ring's generation facade. The evaluator's member mesh is
/// centred on its own envelope; the placed mesh applies the ring origin.
/// Generation regenerates the member per call and fail-stops a mesh-invalid
/// body with distinct codes (`N-NKR-MESH-INVALID`) - never an empty part for a
/// valid parameter set.
/// </summary>
public static class NapkinRingGenerator {
    /// <summary>The mesh-gate native code on one NapkinRingGenerationException.</summary>
    public const string MeshCode = "N-NKR-MESH-INVALID";

    private static readonly ConcurrentDictionary<string, Core.NapkinRingIdentityState> IdentityCache =
        new(StringComparer.Ordinal);

    /// <summary>The default printer envelope (mm).</summary>
    public static IReadOnlyList<double> DefaultDevice { get; } = [100, 100, 100];

    /// <summary>
    /// Builds the typed evaluator inputs from the template/catalog API.
    /// </summary>
    public static NapkinRingInputs Inputs(
        IReadOnlyDictionary<string, Core.TemplateParameterValue> parameters,
        IReadOnlyDictionary<string, Core.TemplateTextOutline>? outlines
    ) {
        ArgumentNullException.ThrowIfNull(parameters);
        return NapkinRingInputs.FromOutlines(parameters, null, outlines);
    }

    /// <summary>The member mesh (centred on its own envelope). Throws NapkinRingGenerationException on a failed gate.</summary>
    public static CadModels.CadMeshData BuildMember(
        NapkinRingModel model,
        CancellationToken token = default
    ) {
        ArgumentNullException.ThrowIfNull(model);
        // A model without a body fails with the field of its first error issue, or else the
        // shape's size field.
        var body = model.Body ?? throw new NapkinRingGenerationException(
            FallbackField(model), MeshCode, Fail());
        token.ThrowIfCancellationRequested();
        var source = body.Mesh;
        return new CadModels.CadMeshData(
            source.Vertices.ToArray(), (int[])source.TriangleIndices.Clone());
    }

    /// <summary>The relative fingerprint (no rotation in the ring).</summary>
    public static string? Fingerprint(NapkinRingModel model) {
        ArgumentNullException.ThrowIfNull(model);
        return model.Body?.Signature;
    }

    /// <summary>
    /// The unrotated build pose mapping the member's local position to the ring
    /// origin (underside returned UNMIRRORED so it apposes the print bed): the
    /// same math the committed mesh bakes. Identity for a model with no body.
    /// </summary>
    public static CadModels.CadRigidPose TemplateFrame(NapkinRingModel model) {
        ArgumentNullException.ThrowIfNull(model);
        var body = model.Body;
        if (body is null) return CadModels.CadRigidPose.Identity;
        // The origin moves the box centre to XY zero and its floor to z = 0. For example, X0 = -10
        // and X1 = 30 give an origin X of -10.
        return CadModels.CadRigidPose.Identity with {
            Origin = new CadModels.CadVector3(
                -(body.Box.X0 + body.Box.X1) / 2.0,
                -(body.Box.Y0 + body.Box.Y1) / 2.0,
                -body.Box.Z0),
        };
    }

    /// <summary>The committed output-frame pose for the selected pose and rotation.</summary>
    public static CadModels.CadRigidPose PrintFrame(string pose, double rotationDegrees)
    {
        ArgumentNullException.ThrowIfNull(pose);
        // A NaN or infinite rotation is treated as 0 degrees.
        return Core.NapkinRingTemplateDefinition.PoseFrame(pose, double.IsFinite(rotationDegrees) ? rotationDegrees : 0.0);
    }

    /// <summary>The selected model's committed output-frame pose.</summary>
    public static CadModels.CadRigidPose PrintFrame(NapkinRingModel model, string? pose = null, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Arguments left null fall back to the pose and rotation stored in the model's spec.
        return PrintFrame(pose ?? model.Spec.Output.Pose, rotationDegrees ?? model.Spec.Output.Rotation);
    }

    /// <summary>
    /// Shared output layout for the body: XY centered in its placement slot,
    /// underside on the build plate, extents from the committed local mesh through
    /// the rigid selected pose rotation.
    /// </summary>
    public static NapkinRingPrintSlot? PrintLayout(NapkinRingModel model, string? pose = null, double? rotationDegrees = null) {
        ArgumentNullException.ThrowIfNull(model);
        var body = model.Body;
        if (body is null) return null;
        var output = PrintFrame(model, pose, rotationDegrees);
        // The bounds start at infinities; a mesh with no vertices would leave them there.
        var minX = double.PositiveInfinity; var maxX = double.NegativeInfinity;
        var minY = double.PositiveInfinity; var maxY = double.NegativeInfinity;
        var minZ = double.PositiveInfinity; var maxZ = double.NegativeInfinity;
        foreach (var vertex in body.Mesh.Vertices) {
            var value = output.Direction(vertex.Position);
            minX = Math.Min(minX, value.X); maxX = Math.Max(maxX, value.X);
            minY = Math.Min(minY, value.Y); maxY = Math.Max(maxY, value.Y);
            minZ = Math.Min(minZ, value.Z); maxZ = Math.Max(maxZ, value.Z);
        }
        // Offsets centre the rotated extents in XY and lift the lowest point to z = 0. For
        // example, x from -12 to 28 gives an offset of -8, and a minimum z of -5 gives +5.
        return new NapkinRingPrintSlot("body", output, -(minX + maxX) / 2.0, -(minY + maxY) / 2.0, -minZ,
            [maxX - minX, maxY - minY, maxZ - minZ]);
    }

    /// <summary>The selected pose's oriented committed body envelope.</summary>
    public static IReadOnlyList<double> OutputEnvelope(NapkinRingModel model, string? pose = null, double? rotationDegrees = null) =>
        PrintLayout(model, pose, rotationDegrees)?.Size ?? [0d, 0d, 0d];

    /// <summary>
    /// Whether a size fits the printer envelope on every axis. Bounds in
    /// declaration order; the default is a cubic 100 mm device; a
    /// non-three-element size does not fit.
    /// </summary>
    public static bool Fits(IReadOnlyList<double> size, IReadOnlyList<double>? device = null) {
        ArgumentNullException.ThrowIfNull(size);
        var dev = device ?? DefaultDevice;
        return size.Count == 3 && dev.Count == 3
            && size[0] <= dev[0] + 1e-9 && size[1] <= dev[1] + 1e-9 && size[2] <= dev[2] + 1e-9;
    }

    /// <summary>
    /// Whether a generated ring is drawable and its selected-pose output envelope fits the printer,
    /// with no catch-all: a ring that evaluates but does not fit is not
    /// printable either.
    /// </summary>
    public static bool FitsDevice(NapkinRingModel model, IReadOnlyList<double>? device = null, string? pose = null, double? rotationDegrees = null) {
        ArgumentNullException.ThrowIfNull(model);
        // An undrawable ring fails before any envelope is computed; a drawable ring that is too
        // large also fails.
        return model.Drawable && Fits(OutputEnvelope(model, pose, rotationDegrees), device);
    }

    /// <summary>True when the mesh is one non-degenerate outward-manifold component.</summary>
    public static bool MeshPassesGate(CadModels.CadMeshData mesh, CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(mesh);
        // The check passes only for a single valid component; a mesh that is valid but split into
        // several components fails.
        return Solid.HandStampSolid.Check(mesh, Array.Empty<string>(), token) is { Valid: true, Components: 1 };
    }

    /// <summary>
    /// The member placed at the ring origin: local + ring origin on every axis.
    /// Gate-checked; throws on a failed gate.
    /// </summary>
    public static CadModels.CadMeshData PlacedMember(NapkinRingModel model, CancellationToken token = default) {
        var source = BuildMember(model, token);
        var frame = TemplateFrame(model);
        var m = source.Vertices.Select(v => new CadModels.CadMeshVertex(
            new CadModels.CadVector3(
                v.Position.X + frame.Origin.X, v.Position.Y + frame.Origin.Y, v.Position.Z + frame.Origin.Z),
            v.Normal)).ToArray();
        // The index array from BuildMember is already a copy, so sharing it here does not alias
        // the model.
        var built = new CadModels.CadMeshData(m, source.TriangleIndices);
        if (!MeshPassesGate(built, token)) {
            throw new NapkinRingGenerationException(FallbackField(model), MeshCode, Fail());
        }
        return built;
    }

    /// <summary>Fail copy (meshInvalid phrase).</summary>
    public static string Fail() =>
        Core.NapkinRingParameterResolver.Phrase("meshInvalid",
            Core.NapkinRingTemplateDefinition.RoleName("body"),
            Core.NapkinRingParameterResolver.Phrase("block.mesh"));

    /// <summary>Native-independent local fingerprint for a member mesh.</summary>
    public static string LocalFingerprint(CadModels.CadMeshData mesh) {
        ArgumentNullException.ThrowIfNull(mesh);
        return Planter.PlanterGeometry.LocalFingerprint(mesh);
    }

    /// <summary>The inputs for one generation request.</summary>
    public static NapkinRingInputs Inputs(NapkinRingGenerationRequest request) {
        ArgumentNullException.ThrowIfNull(request);
        return NapkinRingInputs.FromOutlines(request.Parameters, null, request.TextOutlines);
    }

    /// <summary>
    /// Generates the ring body into a one-role part set. The native current
    /// rule is resolved internally and pinned in the instance; a valid geometry
    /// change writes the generator's local history line (the body migrationLine)
    /// only when the request supplies
    /// additive migration evidence; no evidence means the change is quiet.
    /// </summary>
    public static Core.CadPartSetTemplateInstance Generate(
        NapkinRingGenerationRequest request,
        CancellationToken token = default
    ) {
        ArgumentNullException.ThrowIfNull(request);
        var parameters = request.Parameters;
        var evaluation = request.Result
            ?? NapkinRingEvaluator.EvaluateCached(Inputs(request), request.Device, token);
        // The error field defaults to the size parameter of the ring's shape: "h.A" for an
        // ellipse, "h.D" otherwise.
        var field = evaluation.Spec.IsEllipse ? "h.A" : "h.D";
        if (!evaluation.IsValid || evaluation.Model is not { } model) {
            var issue = evaluation.Issues.FirstOrDefault(i => i.IsError);
            throw new NapkinRingGenerationException(
                issue?.Field ?? field, issue?.NativeCode ?? MeshCode,
                issue?.Message ?? Fail());
        }
        token.ThrowIfCancellationRequested();
        // An empty item id is rejected with the mesh code and the size field, as there is no
        // separate code for it.
        if (request.ItemId == Guid.Empty) {
            throw new NapkinRingGenerationException(field, MeshCode, Fail());
        }

        var geometryVersion = Core.NapkinRingGeometryRules.Current;
        var envelopeSize = evaluation.EnvelopeSize;
        var frame = TemplateFrame(model);
        var bodyMesh = BuildMember(model, token);
        // The local mesh is gated here and the placed mesh is gated again inside PlacedMember, so
        // both the fingerprinted mesh and the committed mesh are checked.
        if (!MeshPassesGate(bodyMesh, token)) {
            throw new NapkinRingGenerationException(field, MeshCode, Fail());
        }
        var bodyLocal = LocalFingerprint(bodyMesh);
        var bodyMeshPlaced = PlacedMember(model, token);
        var bodyFrame = PrintFrame(model);
        var bodyOutput = NapkinRingOutput.Envelope(evaluation);
        var ringDims = evaluation.Dims;
        var measures = new Dictionary<string, double>(StringComparer.Ordinal) {
            ["geometry.version"] = geometryVersion,
            ["env.x"] = envelopeSize[0], ["env.y"] = envelopeSize[1], ["env.z"] = envelopeSize[2],
            ["envelope.x"] = envelopeSize[0], ["envelope.y"] = envelopeSize[1],
            ["place.x"] = frame.Origin.X, ["place.y"] = frame.Origin.Y, ["place.z"] = frame.Origin.Z,
            ["body.x"] = envelopeSize[0], ["body.y"] = envelopeSize[1], ["body.z"] = envelopeSize[2],
            ["body.print.x"] = bodyOutput[0], ["body.print.y"] = bodyOutput[1], ["body.print.z"] = bodyOutput[2],
            ["body.volume"] = evaluation.Volume,
        };
        void Put(string key, double? value) {
            // Optional dimensions are recorded only when present and finite; a missing or NaN
            // value leaves its key out instead of storing a placeholder.
            if (value is { } v && double.IsFinite(v)) measures[key] = v;
        }
        Put("ring.x", ringDims?.Outer.MajorMm);
        Put("ring.y", ringDims?.Outer.MinorMm);
        Put("net.x", ringDims?.Bore.MajorMm);
        Put("net.y", ringDims?.Bore.MinorMm);
        Put("neck", ringDims?.Neck);
        Put("resid", ringDims?.Residual);
        Put("text.h", ringDims?.ActualHeight);

        // History is written only when both a migration method and a previous instance are
        // supplied. Otherwise a geometry change still bumps the revision, but without a log line.
        var migrate = request.MigrationHow is not null && request.Previous is not null;
        var meshFingerprint = Core.CadTemplateInstance.Hash(bodyMeshPlaced);
        var priorOut = request.Previous?.Output("body");
        var bodyRevision = 1;
        if (priorOut is not null) {
            // The local geometry fingerprint is preferred when the prior output has one, because
            // it ignores placement. Only older outputs without it fall back to comparing the
            // placed mesh hash.
            var changed = priorOut.GeometryFingerprint is { } gfp
                ? gfp != bodyLocal
                : priorOut.MeshFingerprint != meshFingerprint;
            var plan = Core.NapkinRingParameterResolver.VersionPlan(
                request.Previous!.ResultVersion, false, migrate,
                new Dictionary<string, (int? PriorRevision, bool Changed, bool Present)>(StringComparer.Ordinal) {
                    // A prior output with no recorded revision counts as revision 1.
                    ["body"] = (priorOut.Revision ?? 1, changed, true),
                });
            bodyRevision = plan.Members["body"].To;
        }
        // A canonically empty host name resolves to the one roleName source.
        var debugName = request.Name is { Length: > 0 } declared
            && !string.IsNullOrWhiteSpace(declared)
                ? declared
                : Core.NapkinRingTemplateDefinition.RoleName("body");
        // The output pairs the placed mesh with the hash of that same placed mesh, while the local
        // fingerprint is kept separately for change detection.
        var output = new Core.CadPartSetTemplateOutput(
            "body", request.ItemId, debugName, bodyMeshPlaced, bodyFrame, meshFingerprint) {
            PrintPose = NapkinRingOutput.PoseKey(evaluation.Spec.Output.Pose),
            GeometryFingerprint = bodyLocal,
            Revision = bodyRevision,
        };
        var inputParameters = parameters.ToDictionary(
            p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (migrate) {
            var prev = request.Previous!;
            var roles = new Dictionary<string, (string PriorFingerprint, string NewFingerprint, bool Moved, int PriorRevision, int NewRevision)>(StringComparer.Ordinal);
            if (priorOut is not null) {
                roles["body"] = (priorOut.GeometryFingerprint ?? "", bodyLocal,
                    priorOut.GeometryFingerprint == bodyLocal,
                    priorOut.Revision ?? 1, bodyRevision);
            }
            var migration = new Core.NapkinRingMigration(
                request.MigrationAt ?? DateTimeOffset.UtcNow.ToString(
                    "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
                request.MigrationHow,
                prev.GeneratorVersion <= 0 ? null : prev.GeneratorVersion,
                geometryVersion,
                prev.ResultVersion, request.ResultVersion, roles);
            inputParameters["id.log"] = new Core.TemplateTextValue(
                Core.NapkinRingParameterResolver.AppendMigration(inputParameters, migration));
        }
        // Two note codes are excluded. The remaining messages are capped at 400 characters each,
        // de-duplicated, and limited to eight.
        var warnings = evaluation.Notes
            .Where(x => x.Code is not ("def90" or "realUnverified"))
            .Select(x => x.Message)
            .Where(x => x.Length <= 400)
            .Distinct()
            .Take(8)
            .ToList();
        IReadOnlyDictionary<string, Core.TemplateTextOutline>? source = request.TextOutlines;
        var outlines = source?.ToDictionary(
            p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? new Dictionary<string, Core.TemplateTextOutline>(StringComparer.Ordinal);
        var vectorRegions = new Dictionary<string, Core.TemplateVectorRegion>(StringComparer.Ordinal);
        var qr = new Dictionary<string, Core.TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        var members = new[] { (output.Role, output.ItemId) };
        // The input fingerprint is computed from the same parameter, outline, region and QR
        // dictionaries stored in the instance, including any appended migration log.
        var instance = new Core.CadPartSetTemplateInstance(
            request.InstanceId, "kitchen-bath.napkin-ring",
            1, geometryVersion, 1,
            inputParameters, outlines, vectorRegions, qr, [output], request.Origin,
            measures, warnings, request.SuiteName,
            Core.CadPartSetTemplateInstance.ComputeInputFingerprint(
                "kitchen-bath.napkin-ring", inputParameters,
                outlines, vectorRegions, qr, members, request.Origin, 1)) {
            ResultVersion = request.ResultVersion,
            PatternSources = request.PatternSources is { Count: > 0 } patternSources ? patternSources : null,
            ImageSources = request.ImageSources is { Count: > 0 } imageSources ? imageSources : null,
        };
        // Validate runs last, so no instance is returned unless it passes.
        instance.Validate();
        return instance;
    }

    /// <summary>
    /// The explicit geometry identity state. It is the cached native rule
    /// report, and every classification supplies ITS OWN same-rule
    /// mesh recompute as the probe - never the present body.
    /// </summary>
    public static Core.NapkinRingIdentityState Identity(
        Core.CadPartSetTemplateInstance instance,
        IReadOnlyCollection<string>? savedPresent = null
    ) {
        ArgumentNullException.ThrowIfNull(instance);
        var fingerprints = instance.Outputs.ToDictionary(
            o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        // Without a saved list, a role counts as present when it has a non-null geometry
        // fingerprint.
        var present = savedPresent
            ?? new List<string>(fingerprints.Where(p => p.Value is not null).Select(p => p.Key));
        // The resolver input key is hashed so the cache key stays short whatever the parameter
        // text holds.
        var inputKey = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(Core.NapkinRingParameterResolver.InputKey(instance.Parameters))));
        // The key must change whenever any input to IdentityDecide could change: the input
        // fingerprint, the hashed resolver input key, the stored generator version, and each
        // role's saved fingerprint tagged ":p:" or ":m:" for present or missing. It also carries
        // the current geometry rule, epoch and check rule, so a rules bump never answers from a
        // stale entry. A null fingerprint is written as "\0" so it differs from an empty string.
        var cacheKey =
            instance.InputFingerprint + "|" + inputKey + "|"
            + instance.GeneratorVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|"
            + string.Join(",", fingerprints.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + (present.Contains(p.Key) ? ":p:" : ":m:") + (p.Value ?? "\0")))
            + "|" + Core.NapkinRingGeometryRules.Current.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ":" + Core.NapkinRingGeometryRules.Epoch.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "|" + Core.NapkinRingCheckRules.Current.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Test fixtures neither read nor write the cache.
        var testOverride = NapkinRingTestFixtures.HasOverride;
        if (!testOverride
            && IdentityCache.TryGetValue(cacheKey, out var cached)) {
            return cached;
        }

        var inputs = NapkinRingInputs.FromOutlines(instance.Parameters, null, instance.TextOutlines);
        NapkinRingEvaluation? native = null;
        // Only cast and missing-key failures from unreadable saved parameters are absorbed. They
        // leave native null, so the probe returns null for every rule and nativeValid is false.
        // Any other exception propagates.
        try {
            native = NapkinRingEvaluator.EvaluateCached(inputs);
        } catch (Exception ex) when (ex is InvalidCastException or KeyNotFoundException) {
        }

        var nativeValid = native is { IsValid: true };
        var state = Core.NapkinRingParameterResolver.IdentityDecide(
            instance.GeneratorVersion, nativeValid, fingerprints, present,
            (int rule) => {
                if (native is null || !Core.NapkinRingGeometryRules.IsKnown(rule)) return null;
                // The native evaluation is reused when the probed rule matches its own rule; any
                // other known rule is evaluated afresh under that rule. This way each
                // classification compares against a mesh from its own rule.
                var evaluation = rule == native.Rule
                    ? native
                    : NapkinRingEvaluator.EvaluateCached(inputs with { Rule = rule });
                // An undrawable or model-less evaluation yields no probe fingerprint rather than
                // throwing.
                if (evaluation.Model is not { } model || !evaluation.Drawable) return null;
                try {
                    return new Dictionary<string, string>(StringComparer.Ordinal) {
                        ["body"] = LocalFingerprint(BuildMember(model)),
                    };
                } catch (NapkinRingGenerationException) {
                    return null;
                }
            });
        // Test fixtures bypass the cache entirely: reading could replay a
        // previously-cached state, and writing could answer later real calls.
        if (testOverride) return state;
        // The cache is bounded by dropping every entry once it holds more than 512, not by
        // evicting old ones. The next call after a clear recomputes its state and reseeds the
        // cache.
        if (IdentityCache.Count > 512) IdentityCache.Clear();
        IdentityCache[cacheKey] = state;
        return state;
    }

    // ===== Internals =====

    private static string FallbackField(NapkinRingModel model) =>
        model.Issues.FirstOrDefault(i => i.IsError)?.Field
        ?? (model.Spec.IsEllipse ? "h.A" : "h.D");

}
