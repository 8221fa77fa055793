/*
 * Turns a stencil generation request into a validated part-set template instance with one "body"
 * output, and works out identity decisions for existing instances. Generate evaluates the
 * parameters or reuses a supplied evaluation, copies the drawable mesh with BuildMember, re-checks
 * it with MeshPassesGate, moves it into the TemplateFrame placement and fingerprints it. It then
 * sets the body revision against any previous instance. When both a previous instance and a
 * migration method are given, a migration entry is appended to the "id.log" parameter. Identity
 * stores its decisions in a shared concurrent cache, and failures are raised as
 * StencilGenerationException with the Fail message.
 */
using System.Collections.Concurrent;
using System.Globalization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.Planter;
using Pack = TorviNia.Core.Templates.StencilParameterResolver;

namespace TorviNia.Geometry.Templates.Stencil;

public static class StencilGenerator
{
    /// <summary>
    /// Builds evaluator inputs from the request's parameters and text outlines with no stock;
    /// Generate uses it only when the request carries no precomputed result.
    /// </summary>
    public static StencilInputs Inputs(StencilGenerationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return StencilInputs.FromOutlines(request.Parameters, stock: null, texts: request.TextOutlines);
    }

    public static CadPartSetTemplateInstance Generate(
        StencilGenerationRequest request,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var instance = request.Parameters;
        // A supplied Result is used as is, without re-evaluating the request's parameters.
        var result = request.Result ?? StencilEvaluator.EvaluateCached(Inputs(request), request.Device, token);
        if (!result.IsValid)
        {
            // The first error issue supplies field, code and message; without one, the "o.W",
            // "E-STC-MESH-INVALID" and Fail() fallbacks are used.
            var bad = result.Issues.FirstOrDefault(i => i.IsError);
            throw new StencilGenerationException(
                bad?.Field ?? "o.W", bad?.NativeCode ?? "E-STC-MESH-INVALID", bad?.Message ?? Fail());
        }

        token.ThrowIfCancellationRequested();
        // The item id becomes the output's ItemId and its only input reference, so an empty id is
        // rejected before any geometry work.
        if (request.ItemId == Guid.Empty)
            throw new StencilGenerationException("o.W", "E-STC-MESH-INVALID", Fail());

        var geometryVersion = StencilGeometryRules.Current;
        var envelope = result.EnvelopeSize;
        var frame = TemplateFrame(result);
        var model = result.Model;
        var member = BuildMember(result, token);
        // A valid evaluation is not enough: the copied mesh must also pass the solid check as
        // exactly one component.
        if (!MeshPassesGate(member, token))
            throw new StencilGenerationException("o.W", "E-STC-MESH-INVALID", Fail());

        // localFp is taken from the untransformed member, while meshFp hashes the transformed
        // mesh, so only meshFp depends on the placement frame.
        var localFp = PlanterGeometry.LocalFingerprint(member);
        var transformed = DeskPlateGeometryKit.Transform(member, frame);
        var pose = PrintFrame(result);
        var printSize = StencilOutput.Envelope(result);
        // The env, envelope and body keys repeat the same envelope values under different names;
        // body.print comes from the print envelope, and counts are stored as doubles.
        var facts = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["geometry.version"] = geometryVersion,
            ["env.x"] = envelope[0], ["env.y"] = envelope[1], ["env.z"] = envelope[2],
            ["envelope.x"] = envelope[0], ["envelope.y"] = envelope[1],
            ["place.x"] = frame.Origin.X, ["place.y"] = frame.Origin.Y, ["place.z"] = frame.Origin.Z,
            ["area.o"] = model.AreaO, ["area.g"] = model.AreaG, ["area.m"] = model.AreaM,
            ["components"] = model.Components, ["bridges"] = model.LiveBridges.Count(),
            ["holes"] = model.Holes.Count,
            ["body.x"] = envelope[0], ["body.y"] = envelope[1], ["body.z"] = envelope[2],
            ["body.print.x"] = printSize[0], ["body.print.y"] = printSize[1], ["body.print.z"] = printSize[2],
            ["body.volume"] = result.Volume
        };

        // Entry 14: migration logging is explicit old-instance adoption only.
        var migrate = request.MigrationHow is not null && request.Previous is not null;
        var meshFp = CadTemplateInstance.Hash(transformed);
        var previous = request.Previous?.Output("body");
        var revision = 1;
        if (previous is not null)
        {
            // The stored geometry fingerprint is preferred; an output without one falls back to
            // comparing mesh hashes, so a previous output with a null geometry fingerprint and an
            // equal mesh hash counts as unchanged.
            var changed = previous.GeometryFingerprint is not null
                ? previous.GeometryFingerprint != localFp
                : previous.MeshFingerprint != meshFp;
            // VersionPlan gets the old result version, the migration flag and the body's prior
            // revision, defaulting to 1; Item2 of its "body" entry becomes the new revision, while
            // without a previous body output the revision stays 1.
            revision = Pack.VersionPlan(
                request.Previous!.ResultVersion, false, migrate,
                new Dictionary<string, (int? Revision, bool Changed, bool Rebuilt)>(StringComparer.Ordinal)
                {
                    ["body"] = (previous.Revision ?? 1, changed, true)
                }).Members["body"].Item2;
        }

        // A non-blank request name wins; otherwise the definition's role name for "body" is used.
        var roleName = !string.IsNullOrWhiteSpace(request.Name) && request.Name!.Length > 0
            ? request.Name!
            : StencilTemplateDefinition.RoleName("body");
        var output = new CadPartSetTemplateOutput(
            "body", request.ItemId, roleName,
            transformed, pose, meshFp)
        {
            PrintPose = StencilOutput.PoseKey(result.Spec.Output.Pose),
            GeometryFingerprint = localFp,
            Revision = revision
        };

        // A copy, so appending the migration log below does not change the request's parameters.
        var paramsMerged = instance.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (migrate)
        {
            var oldInstance = request.Previous!;
            var roles = new Dictionary<string, (string Old, string New, bool Same, int A, int B)>(StringComparer.Ordinal);
            // The role entry exists only with a previous body output; Same compares geometry
            // fingerprints, so an old output without one records "" and counts as different.
            if (previous is not null)
                roles["body"] = (
                    previous.GeometryFingerprint ?? "", localFp,
                    previous.GeometryFingerprint == localFp,
                    previous.Revision ?? 1, revision);
            // An explicit MigrationAt is kept verbatim; otherwise the current UTC time is written
            // with second precision and a literal Z, using invariant culture.
            var when = request.MigrationAt
                       ?? DateTimeOffset.UtcNow.ToString(
                           "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            // A generator version of zero or below is recorded as null.
            var migration = new StencilMigration(
                when, request.MigrationHow!,
                oldInstance.GeneratorVersion <= 0 ? null : oldInstance.GeneratorVersion,
                geometryVersion, oldInstance.ResultVersion, request.ResultVersion, roles);
            // AppendMigration reads the existing parameters, including any earlier "id.log", and
            // its result replaces that entry.
            paramsMerged["id.log"] = new TemplateTextValue(
                StencilParameterResolver.AppendMigration(paramsMerged, migration));
        }

        // Text outlines are copied, or empty when absent; regions and QR snapshots are always
        // empty for this template.
        var texts = request.TextOutlines is null
            ? new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal)
            : request.TextOutlines.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var regions = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        var qrs = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        var inputRefs = new (string Role, Guid ItemId)[] { (output.Role, output.ItemId) };
        // The fingerprint covers the merged parameters, so a new migration log entry changes it.
        var fingerprint = CadPartSetTemplateInstance.ComputeInputFingerprint(
            "craft.stencil", paramsMerged, texts, regions, qrs, inputRefs, request.Origin, 1);
        // Notes drop the codes "def90" and "realUnverified", messages over 400 characters and
        // exact duplicates, then keep at most the first eight.
        var templateInstance = new CadPartSetTemplateInstance(
            request.InstanceId, "craft.stencil", 1, geometryVersion, 1, paramsMerged,
            texts, regions, qrs, [output], request.Origin,
            facts, result.Notes.Where(x => x.Code is not ("def90" or "realUnverified")).Select(x => x.Message)
                .Where(x => x.Length <= 400).Distinct(StringComparer.Ordinal).Take(8).ToArray(),
            request.SuiteName, fingerprint)
        {
            ResultVersion = request.ResultVersion
        };
        // Empty pattern or image source collections are stored as null rather than empty.
        templateInstance = templateInstance with
        {
            PatternSources = request.PatternSources is { Count: > 0 } p ? p : null,
            ImageSources = request.ImageSources is { Count: > 0 } s ? s : null
        };
        // Validation runs on the final record, after the source collections are attached.
        templateInstance.Validate();
        return templateInstance;
    }

    /// <summary>Copy of the drawable body mesh.</summary>
    public static CadMeshData BuildMember(StencilEvaluation result, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A non-drawable or mesh-less evaluation throws; vertices and indices go into new arrays
        // so transforming the member leaves the evaluation's mesh untouched.
        if (!result.Drawable || result.Mesh is not { } mesh) throw new StencilGenerationException(
            "o.W", "E-STC-MESH-INVALID", Fail());
        token.ThrowIfCancellationRequested();
        return new CadMeshData(mesh.Vertices.ToArray(), (int[])mesh.TriangleIndices.Clone());
    }

    /// <summary>Frame that centres X/Y and floors Z.</summary>
    public static CadRigidPose TemplateFrame(StencilEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Without a solid the identity pose is returned; otherwise EnvelopeBox must be set.
        // Example: X from 10 to 30 and Z0 of 2 give origin X -20 and Z -2.
        if (result.Solid is null) return CadRigidPose.Identity;
        var b = result.EnvelopeBox!.Value;
        return CadRigidPose.Identity with
        {
            Origin = new CadVector3(-(b.X0 + b.X1) / 2d, -(b.Y0 + b.Y1) / 2d, -b.Z0)
        };
    }

    /// <summary>
    /// Explicit pose and rotation override the spec's output settings; a NaN or infinite rotation
    /// becomes 0 degrees.
    /// </summary>
    public static CadRigidPose PrintFrame(
        StencilEvaluation result, string? pose = null, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        var degrees = rotationDegrees ?? result.Spec.Output.Rotation;
        return StencilOutput.Frame(
            pose ?? result.Spec.Output.Pose, double.IsFinite(degrees) ? degrees : 0d);
    }

    /// <summary>
    /// Returns null without a mesh. Bounds are taken over every vertex turned by the print pose;
    /// the offsets centre X and Y and floor Z, and the size is the extent, so X from -5 to 15 gives
    /// offset -5 and width 20.
    /// </summary>
    public static StencilPrintSlot? PrintLayout(StencilEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.Mesh is not { } mesh) return null;
        var pose = PrintFrame(result);
        var minX = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var minY = double.PositiveInfinity;
        var maxY = double.NegativeInfinity;
        var minZ = double.PositiveInfinity;
        var maxZ = double.NegativeInfinity;
        foreach (var vertex in mesh.Vertices)
        {
            var p = pose.Direction(vertex.Position);
            minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
            minZ = Math.Min(minZ, p.Z); maxZ = Math.Max(maxZ, p.Z);
        }

        return new StencilPrintSlot(
            "body", pose,
            -(minX + maxX) / 2, -(minY + maxY) / 2, -minZ,
            [maxX - minX, maxY - minY, maxZ - minZ]);
    }

    /// <summary>Entry 11: standalone body never ships unless re-gate proves one drawable component.</summary>
    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // No extra names are passed to the solid check.
        var check = StencilSolid.Check(mesh, Array.Empty<string>(), token);
        return check.Valid && check.Components == 1;
    }

    /// <summary>
    /// Shared by all threads; keyed by the string built in Identity and cleared wholesale once it
    /// grows past 512 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, StencilIdentityState> IdentityCache =
        new(StringComparer.Ordinal);

    /// <summary>Entry 15 identity, including saved and missing roles.</summary>
    public static StencilIdentityState Identity(
        CadPartSetTemplateInstance instance,
        IReadOnlyCollection<string>? savedPresent = null)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // Maps each output role to its geometry fingerprint, which may be null; duplicate roles
        // make ToDictionary throw.
        var states = instance.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        // By default, a role counts as saved exactly when it has a fingerprint.
        savedPresent ??=
        [
            ..states.Where(p => p.Value is not null).Select(p => p.Key)
        ];
        // Roles are sorted ordinally and marked p for saved or m for missing, followed by the
        // fingerprint or a NUL placeholder, such as "body:p:abc".
        var roles = string.Join(",", states.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + (savedPresent.Contains(p.Key) ? ":p:" : ":m:") + (p.Value ?? "\0")));
        var key = instance.InputFingerprint + "|"
                  + instance.GeneratorVersion.ToString(CultureInfo.InvariantCulture) + "|" + roles + "|"
                  + StencilGeometryRules.Epoch.ToString(CultureInfo.InvariantCulture);
        // A cache hit returns without evaluating anything.
        if (IdentityCache.TryGetValue(key, out var cached)) return cached;
        StencilEvaluation? result = null;
        try
        {
            // Only cast and missing-key failures are absorbed; they leave result null, so the
            // instance is treated as invalid.
            result = StencilEvaluator.EvaluateCached(
                StencilInputs.FromOutlines(instance.Parameters, texts: instance.TextOutlines));
        }
        catch (Exception ex) when (ex is InvalidCastException or KeyNotFoundException) { }

        var valid = result?.IsValid == true;
        var decision = Pack.IdentityDecide(instance.GeneratorVersion, valid, states, savedPresent,
            rule =>
            {
                // The callback fingerprints the body only for a known rule and a successful
                // evaluation; a failing mesh yields null instead of an exception.
                if (result is null || !StencilGeometryRules.IsKnown(rule)) return null;
                try
                {
                    return new Dictionary<string, string?>(StringComparer.Ordinal)
                    {
                        ["body"] = PlanterGeometry.LocalFingerprint(BuildMember(result))
                    };
                }
                catch (StencilGenerationException) { return null; }
            });
        // Clears everything rather than evicting single entries, then stores the new decision.
        if (IdentityCache.Count > 512) IdentityCache.Clear();
        IdentityCache[key] = decision;
        return decision;
    }

    /// <summary>
    /// Builds the shared invalid-mesh message used by every generation failure in this class.
    /// </summary>
    public static string Fail() =>
        Pack.Phrase("meshInvalid", Pack.Phrase("block.mesh"));
}
