using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>Bushing geometry. Turns one evaluated result into ONE generated part pinned at its print
/// frame, gated like every other part for export. Every failure carries a field key and a native code
/// and leaves the part unchanged.
///
/// Identity is keyed on the mesh's BYTE signature: the part revision advances only when the regenerated
/// local bytes differ from the saved fingerprint. Identity results are cached by instance values, the
/// saved fingerprint and the rule versions; keys are built with ORDINAL comparison.</summary>
public static class BushingGenerator
{
    /// <summary>Native gate code for a member that did not pass the manufacturing gates.</summary>
    public const string MeshCode = "N-BSH-MESH-INVALID";
    /// <summary>Field the generation fallback reports against.</summary>
    public const string FallbackFieldKey = "body.outerDiameter";
    /// <summary>Bounded so a long session over many candidate edits cannot leak.</summary>
    public const int IdentityCacheLimit = 512;

    /// <summary>The typed inputs of the request.</summary>
    public static BushingInputs Inputs(BushingGenerationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return BushingInputs.Of(request.Parameters);
    }

    /// <summary>Generate or migrate the bushing part. Cancellation is observed before building and
    /// through the gates; a cancelled run leaves the caller's part untouched.</summary>
    public static CadPartSetTemplateInstance Generate(
        BushingGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var source = request.Parameters;
        // A supplied result is trusted as-is and skips re-evaluation.
        var result = request.Result ?? BushingEvaluator.Evaluate(Inputs(request), token);
        if (!result.Ok || !result.Drawable)
        {
            // The first error issue supplies field, code and text. The fixed fallbacks are used
            // only when there is none.
            var first = result.Issues.FirstOrDefault(static i => i.IsError);
            throw new BushingGenerationException(first?.Field ?? FallbackFieldKey,
                first?.NativeCode ?? MeshCode, first?.Message ?? Fail());
        }
        // Cancellation is checked after the result check, so an invalid result still reports its
        // issue before a cancel.
        token.ThrowIfCancellationRequested();

        // An empty item id cannot key an output, so it fails with the generic gate error.
        if (request.ItemId == Guid.Empty)
            throw new BushingGenerationException(FallbackFieldKey, MeshCode, Fail());

        var ruleVersion = BushingGeometryRules.Current;
        var role = "bushing";
        var member = BuildMember(result, token);
        if (!MeshPassesGate(member, token))
            throw new BushingGenerationException(FallbackFieldKey, MeshCode, Fail());

        var envelope = result.EnvelopeSize;
        var size = result.MemberSize;
        var printSize = result.PoseSize;
        var frame = Placement(result);
        var derived = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["geometry.version"] = ruleVersion,
            ["env.x"] = envelope[0], ["env.y"] = envelope[1], ["env.z"] = envelope[2],
            ["envelope.x"] = envelope[0], ["envelope.y"] = envelope[1], ["envelope.z"] = envelope[2],
            ["place.x"] = frame.Origin.X, ["place.y"] = frame.Origin.Y, ["place.z"] = frame.Origin.Z,
            [$"{role}.x"] = size[0], [$"{role}.y"] = size[1], [$"{role}.z"] = size[2],
            [$"{role}.print.x"] = printSize[0], [$"{role}.print.y"] = printSize[1],
            [$"{role}.print.z"] = printSize[2],
        };
        foreach (var spec in BushingTemplateDefinition.Derived)
        {
            var value = result.Derived(spec.Key);
            // Non-finite derived values are left out rather than stored.
            if (double.IsFinite(value)) derived[spec.Key] = value;
        }
        if (result.Volume is { } measured) derived[$"{role}.volume"] = measured;

        // This is taken before the transform on purpose, so re-centring the part on the bed never
        // counts as a geometry change by itself.
        var localFingerprint = LocalFingerprint(member);
        var output = DeskPlateGeometryKit.Transform(member, frame);
        var meshFingerprint = CadTemplateInstance.Hash(output);
        var previous = request.Previous?.Output(role);
        var revision = 1;
        if (previous is not null)
        {
            // The saved local fingerprint wins when present, because it ignores placement. Older
            // outputs without one fall back to comparing the placed mesh hash, where a pure move
            // also reads as a byte change.
            var bytesChanged = previous.GeometryFingerprint is { } saved
                ? saved != localFingerprint : previous.MeshFingerprint != meshFingerprint;
            // surfaceChanged is always passed as true here, so only bytesChanged and the migration
            // flag vary the plan. Revision stays 1 when there is no previous output.
            revision = BushingParameterResolver.VersionPlan(
                request.Previous!.ResultVersion, previous.Revision ?? 1, parametersChanged: true,
                bytesChanged, migrationConfirmed: request.MigrationHow is not null && request.Previous is not null).MemberTo;
        }

        // A blank or whitespace request name falls back to the evaluated member name.
        var name = !string.IsNullOrWhiteSpace(request.Name) ? request.Name : result.MemberName;
        var outputs = new List<CadPartSetTemplateOutput>
        {
            new(role, request.ItemId, name, output, PrintFrame(result), meshFingerprint)
            {
                PrintPose = result.Spec.Pose,
                GeometryFingerprint = localFingerprint,
                Revision = revision,
            },
        };
        // This is an ordinal copy, so later changes to the request parameters do not alter the
        // instance values.
        var values = source.ToDictionary(static p => p.Key, static p => p.Value, StringComparer.Ordinal);
        // The summary drops "realUnverified" notes and messages over 400 characters, removes
        // duplicates, and keeps at most eight.
        var summary = result.Notes
            .Where(static n => n.Code != "realUnverified")
            .Select(static n => n.Message)
            .Where(static n => n.Length <= 400)
            .Distinct()
            .Take(8)
            .ToList();
        var instance = new CadPartSetTemplateInstance(
            request.InstanceId, "engineering-parts.bushing", 1, ruleVersion, 1,
            values, new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal),
            new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal),
            new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal), outputs,
            request.Origin, derived, summary, request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint("engineering-parts.bushing", values,
                new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal),
                new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal),
                new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal),
                outputs.Select(static o => (o.Role, o.ItemId)).ToArray(), request.Origin, 1))
        { ResultVersion = request.ResultVersion };
        // Validate is the last step, so an inconsistent instance throws instead of being returned.
        instance.Validate();
        return instance;
    }

    /// <summary>The bushing member mesh — a copy of the evaluated mesh; callers gate it for one connected,
    /// watertight solid with positive signed volume.</summary>
    public static CadMeshData BuildMember(BushingEvaluation result, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (!result.Drawable || result.Mesh is null || result.Mesh.Vertices is not { Length: > 0 })
            throw new BushingGenerationException(FallbackFieldKey, MeshCode, Fail());
        token.ThrowIfCancellationRequested();
        // Both arrays are copied, so later edits to the member cannot reach the evaluation's mesh.
        return new CadMeshData(result.Mesh.Vertices.ToArray(), (int[])result.Mesh.TriangleIndices.Clone());
    }

    /// <summary>Part origin → printer-box frame, from the solid's own AABB: centred in X/Y with its
    /// lowest Z at zero.</summary>
    public static CadRigidPose Placement(BushingEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (!result.Drawable || result.Solid is not { } solid)
            throw new BushingGenerationException(FallbackFieldKey, MeshCode, Fail());
        var box = solid.Box;
        return CadRigidPose.Identity with
        {
            Origin = new CadVector3(-((box.X0 + box.X1) / 2d), -((box.Y0 + box.Y1) / 2d), -box.Z0),
        };
    }

    /// <summary>Rigid placement holding a part flat on the bed at <paramref name="poseId"/> (default the
    /// evaluated spec's pose), built from the template's output matrix.</summary>
    public static CadRigidPose PrintFrame(BushingEvaluation result, string? poseId = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        var matrix = BushingTemplateDefinition.OutputMatrix(poseId ?? result.Spec.Pose);
        // Each axis vector takes one column of the nine-element matrix read row by row: indices
        // 0,3,6 then 1,4,7 then 2,5,8.
        var pose = new CadRigidPose(CadVector3.Zero, new CadVector3(matrix[0], matrix[3], matrix[6]),
            new CadVector3(matrix[1], matrix[4], matrix[7]), new CadVector3(matrix[2], matrix[5], matrix[8]));
        // Validate runs before returning, so a bad matrix from the definition fails here, not
        // later at export.
        pose.Validate();
        return pose;
    }

    /// <summary>The shared manufacturing-gate decision: the mesh validates and is one connected,
    /// watertight component with positive signed volume.</summary>
    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // A validator rejection becomes a plain gate failure. Other exception types still
        // propagate.
        try { StlMeshValidator.Validate(mesh); } catch (InvalidDataException) { return false; }
        var report = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, cancellationToken: token);
        // All three must hold: exactly one component, closed, and positive signed volume, so an
        // inside-out shell fails.
        return report.ConnectedComponentCount == 1 && report.IsWatertight && report.SignedVolume > 0d;
    }

    /// <summary>Rule-version-free fingerprint over regenerated LOCAL bytes.</summary>
    public static string LocalFingerprint(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        return PlanterGeometry.LocalFingerprint(mesh);
    }

    /// <summary>The normal gate-fail text in the resolved text language.</summary>
    public static string Fail() => BushingGeometryText.T("bsg.gateFail");

    /// <summary>
    /// "R" with the invariant culture gives a round-trippable, culture-independent number string.
    /// </summary>
    internal static string Num(double v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>One immutable identity classification for a persisted bushing member. Without
    /// <paramref name="savedPresent"/>, a saved output fingerprint reads as present. Results are cached by
    /// instance values, saved fingerprint, presence and rule versions, except under a test rule override.</summary>
    public static BushingIdentityState Identity(CadPartSetTemplateInstance instance, bool? savedPresent = null)
    {
        ArgumentNullException.ThrowIfNull(instance);
        var saved = instance.Output("bushing")?.GeometryFingerprint;
        var present = savedPresent ?? (saved is not null);
        var key = IdentityKey(instance, saved, present);
        // Under a test rule override the result depends on rules the key does not capture, so
        // nothing is read from or written to the cache.
        bool cacheable = !BushingGeometryRules.HasTestOverride;
        if (cacheable && IdentityCache.TryGetValue(key, out var cached)) return cached;

        var current = BushingGeometryRules.Current;
        var parameters = SavedEvaluation(instance.Parameters, current);
        var generatorVersion = instance.GeneratorVersion;
        // This is byte-current only when the instance was generated under the current rule and the
        // regenerated local bytes equal the saved fingerprint. A null saved fingerprint is never
        // byte-current.
        bool byteCurrent = parameters is not null && parameters.Drawable && generatorVersion == current
            && saved is not null && SignatureOf(parameters) == saved;
        // A byte-current body still counts as completable even when the current evaluation reports
        // it cannot complete.
        var parametersCanComplete = parameters is not null && (parameters.CanComplete || byteCurrent);
        var state = BushingParameterResolver.IdentityDecide(generatorVersion, parametersCanComplete, saved,
            present, rule => parameters is not null && BushingGeometryRules.IsKnown(rule)
                ? (rule == parameters.Rule ? parameters : SavedEvaluation(instance.Parameters, rule)) is { Drawable: true } r
                    ? SignatureOf(r) : null : null, current, BushingGeometryRules.IsKnown);
        if (cacheable)
        {
            // The cache is dropped whole rather than evicted per entry. Since the check runs
            // before the insert, it can briefly hold one entry over the limit.
            if (IdentityCache.Count > IdentityCacheLimit) IdentityCache.Clear();
            IdentityCache[key] = state;
        }
        return state;
    }

    /// <summary>Rechecks the saved parameters under the current rule. Null when they complete; otherwise
    /// the error codes, the first two heads, the reason text and whether the saved body still matches
    /// its regenerated bytes.</summary>
    public static BushingRecheck? Recheck(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        var parameters = SavedEvaluation(instance.Parameters, BushingGeometryRules.Current);
        if (parameters is not null && parameters.CanComplete) return null;
        // With no evaluation there are no codes, and the fallback heads text is used below.
        var codes = (parameters is not null ? parameters.Errors.ToList() : null) ?? [];
        var heads = string.Join(BushingGeometryText.T("bss.list.sep"),
            codes.Select(static i => i.PrototypeHead).Take(2));
        if (heads.Length == 0) heads = BushingGeometryText.T("bsg.recheck.none");
        // Body consistency uses the same test as byteCurrent in Identity: current generator rule
        // and matching local bytes.
        bool body = parameters is not null && parameters.Drawable
            && instance.GeneratorVersion == BushingGeometryRules.Current
            && instance.Output("bushing")?.GeometryFingerprint is { } saved
            && SignatureOf(parameters) == saved;
        return new BushingRecheck(new TemplateContractArray<string>([.. codes.Select(static i => i.Code)]),
            new TemplateContractArray<string>([.. codes.Select(static i => i.NativeCode)]),
            heads, BushingGeometryText.T("bsg.recheck", heads), body);
    }

    internal static void ClearIdentityCache() => IdentityCache.Clear();

    private static string? SignatureOf(BushingEvaluation evaluation)
    {
        try
        {
            // An empty evaluation signature means no body to fingerprint. BuildMember failures
            // also map to null rather than throwing out of the identity check.
            if (evaluation.Signature.Length == 0) return null;
            return LocalFingerprint(BuildMember(evaluation));
        }
        catch (BushingGenerationException) { return null; }
    }

    private static BushingEvaluation? SavedEvaluation(
        IReadOnlyDictionary<string, TemplateParameterValue> parameters, int rule)
    {
        // Only cast, missing-key and argument errors mean the saved parameters are unusable and
        // give null. Any other exception propagates.
        try { return BushingEvaluator.Evaluate(BushingInputs.Of(parameters) with { Rule = rule }); }
        catch (Exception error) when (error is InvalidCastException or KeyNotFoundException or ArgumentException)
        { return null; }
    }

    /// <summary>Identity cache key: input fingerprint + hashed instance values + generator version +
    /// present flag and saved fingerprint + CURRENT rule + whether the generator rule is known + check-rule
    /// version, so absent and empty fingerprints never alias.</summary>
    private static string IdentityKey(CadPartSetTemplateInstance instance, string? saved, bool present)
    {
        var parameters = Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(BushingParameterResolver.InputKey(instance.Parameters))));
        var generatorVersion = instance.GeneratorVersion;
        // The "p:"/"m:" prefix plus "\0" for a null fingerprint keeps a missing saved fingerprint,
        // a present-but-null one and an empty string as three distinct keys.
        return instance.InputFingerprint + "|" + parameters + "|" + generatorVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "|" + (present ? "p:" : "m:") + (saved ?? "\0") + "|"
            + BushingGeometryRules.Current.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ":" + (BushingGeometryRules.IsKnown(generatorVersion) ? "k" : "u")
            + "|" + BushingCheckRules.Current.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static readonly ConcurrentDictionary<string, BushingIdentityState> IdentityCache = new(StringComparer.Ordinal);
}

/// <summary>Immutable recheck result: issue codes, native codes, the leading heads, the reason text and
/// whether the saved body still matches its regenerated bytes.</summary>
public sealed record BushingRecheck(
    IReadOnlyList<string> Codes, IReadOnlyList<string> NativeCodes, string Heads, string Why, bool BodyConsistent);

/// <summary>Immutable generated-body facts: the physical solid, its readback and the readback verdict.</summary>
public sealed record BushingGeometry(
    BushingSolidResult Solid, BushingReadbackResult? Readback = null, BushingReadbackVerdict? Verdict = null);
