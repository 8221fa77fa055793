/*
 * Turns a split-collar evaluation into a part-set template instance, and answers identity and
 * recheck questions about saved instances. Generate evaluates the request unless a result is
 * supplied, then checks that every print role has its own non-empty item id. It builds and gates
 * one mesh per role, moves each by one shared placement pose, and records envelope, placement and
 * volume readings plus a revision for each role. Identity and Recheck re-evaluate a saved
 * instance's parameters and compare per-role signatures from SignatureOf with the fingerprints
 * stored on its outputs. Identity answers are kept in a process-wide concurrent cache keyed by
 * IdentityKey, which is bypassed while the geometry rules carry a test override.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.SplitCollar;

public static class SplitCollarGenerator
{
    public const string MeshCode = "N-SCL-MESH-INVALID";
    public const string MeshVolumeSuffix = ".meshVolume";
    public const string IdealVolumeSuffix = ".volume";
    public const string FallbackFieldKey = "body.outerDiameter";
    /// <summary>
    /// Soft cap checked before each store: at 512 entries the next store makes 513, and the store
    /// after that clears everything first, leaving 1.
    /// </summary>
    public const int IdentityCacheLimit = 512;
    /// <summary>
    /// Shared by all threads and callers; entries never expire one by one, only by the wholesale
    /// clear in Identity or ClearIdentityCache.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SplitCollarIdentityState> IdentityCache = new(StringComparer.Ordinal);

    public static string GateFail => SplitCollarGeometryText.T("scg.gateFail");

    public static SplitCollarInputs Inputs(SplitCollarGenerationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return SplitCollarInputs.Of(request.Parameters);
    }

    public static CadPartSetTemplateInstance Generate(
        SplitCollarGenerationRequest request,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var p = request.Parameters;
        // A precomputed Result in the request skips evaluation; otherwise the request's parameters
        // are evaluated with the caller's token.
        var result = request.Result ?? SplitCollarEvaluator.Evaluate(Inputs(request), token);
        if (!result.Ok || !result.Drawable)
        {
            // The first error issue supplies field, native code and message; when there is none
            // (e.g. Ok but not Drawable), the fallback key, MeshCode and GateFail are used.
            var first = result.Issues.FirstOrDefault(i => i.IsError);
            throw new SplitCollarGenerationException(
                first?.Field ?? FallbackFieldKey, first?.NativeCode ?? MeshCode, first?.Message ?? GateFail);
        }
        token.ThrowIfCancellationRequested();
        var roles = SplitCollarTemplateDefinition.PrintRoles(result.Spec.Structure);
        // Each print role needs a mapped, non-empty Guid, and no two roles may share one. For
        // example, two roles mapped to one id give one distinct value against a count of 2 and
        // fail. The second clause runs only after the first passed, so its indexer cannot miss.
        if (roles.Any(r => !request.ItemIds.TryGetValue(r, out var id) || id == Guid.Empty)
            || roles.Select(r => request.ItemIds[r]).Distinct().Count() != roles.Count)
        {
            throw new SplitCollarGenerationException(FallbackFieldKey, MeshCode, GateFail);
        }
        var rule = SplitCollarGeometryRules.Current;
        var envelopeSize = result.EnvelopeSize;
        // Computed once and applied to every member, so all roles land in one world frame.
        var placement = Placement(result);
        // Envelope size is stored under both the "env" and "envelope" spellings; later writes with
        // the same key overwrite these.
        var readings = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["geometry.version"] = rule,
            ["env.x"] = envelopeSize[0], ["env.y"] = envelopeSize[1], ["env.z"] = envelopeSize[2],
            ["envelope.x"] = envelopeSize[0], ["envelope.y"] = envelopeSize[1], ["envelope.z"] = envelopeSize[2],
            ["place.x"] = placement.Origin.X, ["place.y"] = placement.Origin.Y, ["place.z"] = placement.Origin.Z,
        };
        // Non-finite derived values (NaN, infinity) are skipped; a finite one replaces any
        // same-named reading set above.
        foreach (var (k, v) in SplitCollarTemplateDefinition.DerivedReadings(result.Chain))
        {
            if (double.IsFinite(v))
            {
                readings[k] = v;
            }
        }
        var analyticVolume = SplitCollarMechanics.VolumeAnalytic(result.Chain);
        // Migration counts as confirmed only when both a migration choice and a previous instance
        // are given; the flag feeds every role's revision.
        var migrationConfirm = request.MigrationHow is not null && request.Previous is not null;
        var outputs = new List<CadPartSetTemplateOutput>();
        foreach (var role in roles)
        {
            var mesh = BuildMember(result, role, token);
            // A single failing member aborts the whole generation, so no partial instance is
            // returned.
            if (!MeshPassesGate(mesh, token))
            {
                throw new SplitCollarGenerationException(FallbackFieldKey, MeshCode, GateFail);
            }
            // Taken on the untransformed mesh, so a placement change leaves it unchanged; meshHash
            // below is taken on the placed mesh and does change.
            var local = LocalFingerprint(mesh);
            var world = DeskPlateGeometryKit.Transform(mesh, placement);
            var memberEnvelope = result.MemberEnvelope(role);
            var poseEnvelope = result.PoseEnvelope(role);
            readings[role + ".x"] = memberEnvelope.Size[0];
            readings[role + ".y"] = memberEnvelope.Size[1];
            readings[role + ".z"] = memberEnvelope.Size[2];
            readings[role + ".print.x"] = poseEnvelope.Size[0];
            readings[role + ".print.y"] = poseEnvelope.Size[1];
            readings[role + ".print.z"] = poseEnvelope.Size[2];
            // Mesh volume is always recorded, while the analytic per-member volume is added only
            // when finite.
            readings[role + MeshVolumeSuffix] = PlanterGeometry.Volume(mesh);
            if (double.IsFinite(analyticVolume.Each))
            {
                readings[role + IdealVolumeSuffix] = analyticVolume.Each;
            }
            var meshHash = CadTemplateInstance.Hash(world);
            outputs.Add(new CadPartSetTemplateOutput(
                role,
                request.ItemIds[role],
                string.IsNullOrWhiteSpace(request.Names.GetValueOrDefault(role)) ? SplitCollarTemplateDefinition.RoleName(role) : request.Names[role]!,
                world,
                PrintFrame(result, role),
                meshHash)
            {
                PrintPose = result.Spec.Pose,
                GeometryFingerprint = local,
                Revision = Revision(request, role, local, meshHash, migrationConfirm),
            });
        }
        var parameters = p.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        // Drops notes with the two excluded codes and messages over 400 characters, removes
        // ordinal duplicates, and keeps at most the first 8 in order.
        var warnings = result.Notes.Where(n => n.Code is not "realUnverified" and not "jNA")
            .Select(n => n.Message)
            .Where(n => n.Length <= 400).Distinct(StringComparer.Ordinal)
            .Take(8).ToList();
        // Labels, regions and QR snapshots stay empty here but still take part in the input
        // fingerprint.
        var labels = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        var regions = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        var qrs = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        // The input fingerprint sees (role, item id) pairs in role order, not the meshes
        // themselves.
        var saved = outputs.Select(o => (o.Role, o.ItemId)).ToArray();
        var instance = new CadPartSetTemplateInstance(
            request.InstanceId,
            "engineering-parts.split-collar",
            1,
            rule, 1,
            parameters, labels, regions, qrs, outputs,
            request.Origin, readings, warnings, request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint(
                "engineering-parts.split-collar", parameters, labels, regions, qrs, saved,
                request.Origin, 1))
        { ResultVersion = request.ResultVersion };
        instance.Validate();
        return instance;
    }

    public static CadMeshData BuildMember(SplitCollarEvaluation result, string role, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(role);
        // A non-drawable result or a mesh with no vertices raises the generation exception instead
        // of yielding an empty mesh.
        var raw = result.Drawable ? result.Mesh(role) : null;
        if (raw is not { Vertices.Length: > 0 })
        {
            throw new SplitCollarGenerationException(FallbackFieldKey, MeshCode, GateFail);
        }
        token.ThrowIfCancellationRequested();
        // ToArray and Clone give the returned mesh new arrays of its own.
        return new CadMeshData(raw.Vertices.ToArray(), (int[])raw.TriangleIndices.Clone());
    }

    public static CadRigidPose Placement(SplitCollarEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var envelope = result.Drawable ? result.Envelope : null;
        if (envelope is not { Members.Count: > 0 })
        {
            throw new SplitCollarGenerationException(FallbackFieldKey, MeshCode, GateFail);
        }
        // Union of every member box; the Count check above guarantees at least one, so the value
        // is non-null.
        HandStampBox3? total = null;
        foreach (var member in envelope.Members)
        {
            total = SplitCollarEnvelope.Union(total, member.Box);
        }
        var b = total!.Value;
        // Centres the union in X and Y and moves its lowest Z to zero. For a box X 10..30, Y
        // -4..4, Z 5..20 the origin is (-20, 0, -5).
        return CadRigidPose.Identity with
        {
            Origin = new CadVector3(-(b.X0 + b.X1) / 2, -(b.Y0 + b.Y1) / 2, -b.Z0),
        };
    }

    public static CadRigidPose PrintFrame(SplitCollarEvaluation result, string role, string? poseId = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(role);
        var flat = SplitCollarTemplateDefinition.OutputMatrix(role, poseId ?? result.Spec.Pose, result.Spec.Structure);
        // Reads the nine values as a row-major 3x3 matrix and takes its columns as axes: indices
        // 0,3,6 for the first, 1,4,7 for the second, 2,5,8 for the third. Translation is zero.
        var frame = new CadRigidPose(CadVector3.Zero, new(flat[0], flat[3], flat[6]), new(flat[1], flat[4], flat[7]), new(flat[2], flat[5], flat[8]));
        frame.Validate();
        return frame;
    }

    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        try
        {
            // Only InvalidDataException from the validator turns into a false result; any other
            // exception propagates.
            StlMeshValidator.Validate(mesh);
        }
        catch (InvalidDataException)
        {
            return false;
        }
        var report = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        // Passes only with exactly one connected component, a watertight surface and signed volume
        // above zero; a zero or negative signed volume fails.
        return report is { ConnectedComponentCount: 1, IsWatertight: true } && report.SignedVolume > 0;
    }

    public static string LocalFingerprint(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        return PlanterGeometry.LocalFingerprint(mesh);
    }

    /// <summary>
    /// Round-trip format in the invariant culture, so the text parses back to the same double
    /// whatever the locale.
    /// </summary>
    internal static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// With a previous output for the role, change is judged by its saved geometry fingerprint, or
    /// by mesh hash when none was saved, and its revision (1 if absent) goes to VersionPlan.
    /// Without one, a dormant entry is used, but only when a previous instance exists, and the role
    /// is also passed in the final list. Otherwise the revision is 1.
    /// </summary>
    private static int Revision(SplitCollarGenerationRequest request, string role, string fingerprint, string meshHash, bool confirm)
    {
        var previous = request.Previous?.Output(role);
        if (previous is not null)
        {
            var changed = previous.GeometryFingerprint is { } savedFingerprint
                ? savedFingerprint != fingerprint
                : previous.MeshFingerprint != meshHash;
            return SplitCollarParameterResolver.VersionPlan(
                request.Previous!.ResultVersion, false, confirm,
                new Dictionary<string, (int? Saved, bool Changed, bool Present)>(StringComparer.Ordinal) { [role] = (previous.Revision ?? 1, changed, true) })
                .Members[role].To;
        }
        if (request.Dormant is not null
            && request.Dormant.TryGetValue(role, out var dormant)
            && request.Previous is not null)
        {
            var changed = dormant.Signature != fingerprint;
            return SplitCollarParameterResolver.VersionPlan(
                request.Previous!.ResultVersion, false, confirm,
                new Dictionary<string, (int? Saved, bool Changed, bool Present)>(StringComparer.Ordinal) { [role] = (dormant.Version, changed, true) },
                null,
                [role]).Members[role].To;
        }
        return 1;
    }

    public static SplitCollarIdentityState Identity(
        CadPartSetTemplateInstance instance,
        IReadOnlyCollection<string>? present = null,
        IReadOnlyList<SplitCollarIdConflict>? conflicts = null)
    {
        ArgumentNullException.ThrowIfNull(instance);
        var saved = instance.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        // When no present set is given, it defaults to the roles whose saved fingerprint is
        // non-null.
        present ??= new List<string>(saved.Where(p => p.Value is not null).Select(p => p.Key));
        var key = IdentityKey(instance, saved, present, conflicts);
        // The cache is skipped entirely, for both reads and writes, while a test override is
        // active.
        var useCache = !SplitCollarGeometryRules.HasTestOverride;
        if (useCache && IdentityCache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        var rule = SplitCollarGeometryRules.Current;
        var result = SavedEvaluation(instance.Parameters, rule);
        var instanceRule = instance.GeneratorVersion;
        // True only if re-evaluation under the current rule is drawable, the instance was built
        // with that rule, there is at least one output, and every saved fingerprint is non-null
        // and equals the recomputed signature.
        var same = result is { Drawable: true } rs && instanceRule == rule && saved.Count > 0
            && saved.All(p => p.Value is not null && SignatureOf(rs, p.Key) == p.Value);
        var decided = SplitCollarParameterResolver.IdentityDecide(
            instanceRule,
            result is not null && (result.CanComplete || same),
            saved, present,
            rule2 =>
            {
                if (result is null || !SplitCollarGeometryRules.IsKnown(rule2))
                {
                    return null;
                }
                var other = rule2 == result.Rule ? result : SavedEvaluation(instance.Parameters, rule2);
                return other is { Drawable: true }
                    ? other.Members.ToDictionary(r => r, r => SignatureOf(other, r), StringComparer.Ordinal)
                    : null;
            },
            conflicts, rule, SplitCollarGeometryRules.IsKnown);
        if (useCache)
        {
            // A full clear, not an eviction, so a burst of new keys empties the cache now and
            // then.
            if (IdentityCache.Count > IdentityCacheLimit)
            {
                IdentityCache.Clear();
            }
            IdentityCache[key] = decided;
        }
        return decided;
    }

    public static SplitCollarRecheck? Recheck(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        var result = SavedEvaluation(instance.Parameters, SplitCollarGeometryRules.Current);
        // Null means nothing to report because evaluation completes. Parameters that fail to
        // evaluate still yield a recheck, with no errors.
        if (result is { CanComplete: true })
        {
            return null;
        }
        var errors = result?.Errors.ToList() ?? [];
        // Joins the heads of at most two errors with an ideographic comma; with no errors, a fixed
        // text is used instead.
        var names = string.Join("、", errors.Select(i => SplitCollarIssueCodes.PrototypeHead(i.Message)).Take(2));
        if (names.Length == 0)
        {
            names = SplitCollarGeometryText.T("scg.recheck.none");
        }
        // Set when every output still matches its signature under the current rule and the
        // instance was built with that rule.
        var stale = result is { Drawable: true } && instance.GeneratorVersion == SplitCollarGeometryRules.Current
            && instance.Outputs.Count > 0
            && instance.Outputs.All(o => o.GeometryFingerprint is { } fp && SignatureOf(result, o.Role) == fp);
        return new SplitCollarRecheck(errors.Select(i => i.Code).ToArray(), errors.Select(i => i.NativeCode).ToArray(),
            names, SplitCollarGeometryText.T("scg.recheck", names), stale);
    }

    internal static void ClearIdentityCache() => IdentityCache.Clear();

    /// <summary>
    /// Null when the role has no solid, its signature is empty, or BuildMember throws the
    /// generation exception.
    /// </summary>
    private static string? SignatureOf(SplitCollarEvaluation e, string role)
    {
        try
        {
            var body = e.Solid(role);
            if (body?.Signature is { Length: > 0 })
            {
                return LocalFingerprint(BuildMember(e, role));
            }
            return null;
        }
        catch (SplitCollarGenerationException)
        {
            return null;
        }
    }

    private static SplitCollarEvaluation? SavedEvaluation(IReadOnlyDictionary<string, TemplateParameterValue> parameters, int rule)
    {
        try
        {
            // Re-reads the saved parameters with the rule forced. Only cast, missing-key and
            // argument exceptions become null; others propagate.
            return SplitCollarEvaluator.Evaluate(SplitCollarInputs.Of(parameters) with { Rule = rule });
        }
        catch (Exception ex) when (ex is InvalidCastException or KeyNotFoundException or ArgumentException)
        {
            return null;
        }
    }

    private static string IdentityKey(
        CadPartSetTemplateInstance instance,
        IReadOnlyDictionary<string, string?> saved,
        IReadOnlyCollection<string> present,
        IReadOnlyList<SplitCollarIdConflict>? conflicts)
    {
        // Parameters go in as a SHA-256 of their input key, so the cache key length does not grow
        // with the parameter count.
        var paramHash = Convert.ToHexStringLower(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(SplitCollarParameterResolver.InputKey(instance.Parameters))));
        var sb = new StringBuilder(instance.InputFingerprint)
            .Append('|').Append(paramHash)
            .Append('|').Append(instance.GeneratorVersion.ToString(CultureInfo.InvariantCulture));
        // Roles in ordinal order keep the key independent of dictionary order; "p" or "m" marks
        // whether the role is present, and a null fingerprint is written as a NUL character.
        foreach (var (role, fingerprint) in saved.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            sb.Append('|').Append(role)
              .Append(present.Contains(role) ? "=p:" : "=m:")
              .Append(fingerprint ?? "\0");
        }
        // The key also carries the current geometry rule, whether the instance's rule is known,
        // the current check rule and the conflict count. A change in any of them produces a new
        // key.
        sb.Append('|').Append(SplitCollarGeometryRules.Current.ToString(CultureInfo.InvariantCulture))
          .Append(':').Append(SplitCollarGeometryRules.IsKnown(instance.GeneratorVersion) ? 'k' : 'u')
          .Append('|').Append(SplitCollarCheckRules.Current.ToString(CultureInfo.InvariantCulture))
          .Append('|').Append("c").Append((conflicts?.Count ?? 0).ToString(CultureInfo.InvariantCulture));
        foreach (var c in conflicts ?? [])
        {
            sb.Append('|').Append(c.ToString());
        }
        return sb.ToString();
    }
}
