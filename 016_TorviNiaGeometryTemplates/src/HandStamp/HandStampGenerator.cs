namespace TorviNia.Geometry.Templates.HandStamp;

using System.Collections.Concurrent;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.Planter;

/// <summary>The topic generator: evaluates, gates, prints and packages the named objects plus the typed template instance. The
/// platform contributes nothing but its routing; anything the topic cannot honour aborts before the caller sees an instance.</summary>
public static class HandStampGenerator
{
    /// <summary>The 10 mm print-bed separation between two disconnected stamp members on the single bed.</summary>
    public const double PrintGap = 10;

    /// <summary>Adapts a frozen request to the evaluator's inputs. Panes other than the parameters and outlines are absent.</summary>
    public static HandStampInputs Inputs(HandStampGenerationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return HandStampInputs.FromOutlines(request.Parameters, null, request.TextOutlines);
    }

    /// <summary>Evaluates, gates and packages a topic request into its named objects and one typed template instance. Mesh
    /// validity is gated here even though the platform re-gates the boundary, so a failure surfaces as a native code before
    /// any sink sees data. The request's kernel is required only for a connected member and is unused on the structural and
    /// gate paths, which never boolean-union.</summary>
    public static CadPartSetTemplateInstance Generate(HandStampGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        IReadOnlyDictionary<string, TemplateParameterValue> authored = request.Parameters;
        // A result already carried by the request is reused as is. Only when none is present is
        // the request evaluated, through the cache.
        HandStampEvaluation result = request.Result ?? HandStampEvaluator.EvaluateCached(Inputs(request), request.Device, token);
        if (!result.IsValid)
        {
            HandStampIssue? error = result.Issues.FirstOrDefault(static i => i.IsError);
            // The first error issue supplies the field, code and message. When no issue is marked
            // as an error, generic mesh-invalid values stand in.
            throw new HandStampGenerationException(error?.Field ?? "o.W", error?.NativeCode ?? "E-HST-MESH-INVALID", error?.Message ?? Fail());
        }

        token.ThrowIfCancellationRequested();
        IReadOnlyList<string> members = result.Members;
        // Every member must map to a non-empty item id, and no two members may share one.
        // Otherwise it fails as an invalid mesh before any output is built.
        if (members.Any(r => !request.ItemIds.TryGetValue(r, out Guid itemId) || itemId == Guid.Empty)
            || members.Select(r => request.ItemIds[r]).Distinct().Count() != members.Count)
        {
            throw new HandStampGenerationException("hst.mode", "E-HST-MESH-INVALID", Fail());
        }

        int ruleSchema = HandStampGeometryRules.Current;
        IReadOnlyList<double> envelope = result.EnvelopeSize;
        CadRigidPose placement = TemplateFrame(result);
        bool split = result.Spec.Body.Split;
        Dictionary<string, double> measurements = new(StringComparer.Ordinal)
        {
            ["geometry.version"] = ruleSchema, ["env.x"] = envelope[0], ["env.y"] = envelope[1], ["env.z"] = envelope[2],
            ["envelope.x"] = envelope[0], ["envelope.y"] = envelope[1], ["place.x"] = placement.Origin.X, ["place.y"] = placement.Origin.Y,
            ["place.z"] = placement.Origin.Z, ["contact.area"] = result.Model?.AreaC ?? 0, ["top.area"] = result.Model?.Top?.Area ?? 0,
            ["split"] = split ? 1 : 0
        };
        // Migration needs both a migration kind and a previous instance. Either one alone is
        // treated as a plain generation.
        bool migrate = request.MigrationHow is not null && request.Previous is not null;
        List<CadPartSetTemplateOutput> outputs = [];
        // Every anchored member's verdict from this run, recorded only when the journal continues a previous instance.
        Dictionary<string, (string Original, string Fingerprint, bool Preserved, int Revision, int Recut)> verdicts = new(StringComparer.Ordinal);
        // Only a joined result needs the boolean kernel and records thread measurements. Unjoined
        // results never union, so a missing kernel is not an error for them.
        if (result.Joined)
        {
            if (request.Kernel is null)
            {
                throw new HandStampGenerationException("hst.mode", "B-HST-BOOLEAN", HandStampParameterResolver.Phrase("block.boolean"));
            }

            // The model's thread layout is preferred. When the model has none, it is derived from
            // the body spec.
            HandStampThreadLayout layout = result.Model?.Thread ?? HandStampThread.Of(result.Spec.Body);
            measurements["thread.cr"] = layout.Cr;
            measurements["thread.gap"] = layout.Gap.Minimum;
            measurements["thread.margin"] = layout.Gap.Margin;
            measurements["thread.segments"] = layout.Gap.Segments;
            measurements["hole.ceiling"] = result.Spec.Body.HoleCeiling;
        }

        foreach (string member in members)
        {
            CadMeshData mesh = BuildMember(result, member, token);
            string fingerprint = PlanterGeometry.LocalFingerprint(mesh);
            // The fingerprint is taken from the structural mesh before fusion, so a thread band
            // never changes a member's geometry fingerprint. Only the fused body is gated and
            // exported.
            CadMeshData printed = result.Joined ? PrintMember(result, member, request.Kernel!, token) : mesh;   // fused, bands included
            if (!MeshPassesGate(printed, token))
            {
                throw new HandStampGenerationException("o.W", "E-HST-MESH-INVALID", Fail());
            }

            CadMeshData mounted = DeskPlateGeometryKit.Transform(printed, TemplateFrame(result, member));
            CadRigidPose printPose = MemberPrintFrame(result, member);
            IReadOnlyList<double> stlSize = HandStampOutput.MemberEnvelope(result, member);
            HandStampSolidResult part = result.Part(member);
            measurements[$"{member}.x"] = part.Size[0];
            measurements[$"{member}.y"] = part.Size[1];
            measurements[$"{member}.z"] = part.Size[2];
            measurements[$"{member}.print.x"] = stlSize[0];
            measurements[$"{member}.print.y"] = stlSize[1];
            measurements[$"{member}.print.z"] = stlSize[2];
            measurements[$"{member}.volume"] = part.Volume;
            string meshHash = CadTemplateInstance.Hash(mounted);
            CadPartSetTemplateOutput? previous = request.Previous?.Output(member);
            int revision = 1;
            if (previous is not null)
            {
                // An older output saved without a geometry fingerprint is compared by the hash of
                // its mounted mesh. Otherwise the structural fingerprints are compared.
                bool changed = previous.GeometryFingerprint is null ? previous.MeshFingerprint != meshHash : previous.GeometryFingerprint != fingerprint;
                int prior = request.Previous!.ResultVersion;
                bool priorNoted = false;
                bool resultMigrating = migrate;
                Dictionary<string, (int? Revision, bool Changed, bool Folded)> priorState = new(StringComparer.Ordinal) { [member] = (previous.Revision ?? 1, changed, true) };
                // The revision for this member comes from the resolver's version plan, seeded with
                // the previous revision (1 when unset) and whether it changed.
                revision = HandStampParameterResolver.VersionPlan(prior, priorNoted, resultMigrating, priorState).Members[member].Item2;
            }

            if (migrate && previous is not null)
            {
                // Verdicts are kept only while migrating a previous instance. They record the old
                // and new fingerprints, whether they match, and the old and new revision.
                verdicts[member] = (previous.GeometryFingerprint ?? "", fingerprint, previous.GeometryFingerprint == fingerprint, previous.Revision ?? 1, revision);
            }

            // Every output leads with its requested, validated name: that is the label inside the host printing form.
            string label = request.Names.GetValueOrDefault(member) is { Length: > 0 } declared && !string.IsNullOrWhiteSpace(declared) ? declared : HandStampTemplateDefinition.RoleName(member, split);
            // Fingerprints the ORIGINAL in-memory geometry.
            outputs.Add(new CadPartSetTemplateOutput(member, request.ItemIds[member], label, mounted, printPose, meshHash)
            {
                PrintPose = HandStampOutput.PoseKey(result, member), GeometryFingerprint = fingerprint, Revision = revision
            });
        }

        // The authored parameters are copied so that adding the migration log never writes into
        // the request's dictionary.
        Dictionary<string, TemplateParameterValue> mint = authored.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (migrate)
        {
            // The journal is published with the instance. Only accepted evaluations migrate, so the summary is over members
            // frozen this run.
            HandStampMigration entry = new(request.MigrationAt ?? DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
                request.MigrationHow, request.Previous!.GeneratorVersion > 0 ? request.Previous.GeneratorVersion : null, ruleSchema, request.Previous.ResultVersion, request.ResultVersion, verdicts);
            mint["id.log"] = new TemplateTextValue(HandStampParameterResolver.AppendMigration(mint, entry));
        }

        // Notes drop the two excluded codes and any message over 400 characters. Then duplicates
        // are removed and at most 8 are kept, in their original order.
        IReadOnlyList<string> notes = result.Notes.Where(static n => n.Code is not ("def90" or "realUnverified")).Select(static n => n.Message).Where(static n => n.Length <= 400).Distinct(StringComparer.Ordinal).Take(8).ToList();
        IReadOnlyDictionary<string, TemplateTextOutline> outlines = request.TextOutlines is null
            ? new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal) : request.TextOutlines.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        Dictionary<string, TemplateVectorRegion> regions = new(StringComparer.Ordinal);
        Dictionary<string, TemplateQrCodeSnapshot> codes = new(StringComparer.Ordinal);
        (string Role, Guid ItemId)[] identities = outputs.Select(static o => (o.Role, o.ItemId)).ToArray();
        CadPartSetTemplateInstance instance = new(request.InstanceId, "craft.hand-stamp",
            1, ruleSchema, 1, mint, outlines, regions, codes, outputs, request.Origin, measurements, notes,
            request.SuiteName, CadPartSetTemplateInstance.ComputeInputFingerprint("craft.hand-stamp", mint, outlines, regions, codes, identities, request.Origin, 1))
        { ResultVersion = request.ResultVersion };
        IReadOnlyDictionary<string, string> patternSources = request.PatternSources;
        // Empty pattern or image maps are stored as null, so an empty map and an absent map give
        // the same instance.
        instance = instance with { PatternSources = patternSources is { Count: > 0 } ? patternSources : null };
        IReadOnlyDictionary<string, byte[]> images = request.ImageSources;
        instance = instance with { ImageSources = images is { Count: > 0 } ? images : null };
        // The instance is validated before it is returned, so callers never receive one that fails
        // its own checks.
        instance.Validate();
        return instance;
    }

    /// <summary>The host's geometry seed for a stamp: the validated BODY mesh.</summary>
    public static CadMeshData BuildMember(HandStampEvaluation result, CancellationToken token = default)
        => BuildMember(result, "body", token);

    /// <summary>A member's validated structural mesh on its host-local plan frame, for the preview packet.</summary>
    public static CadMeshData BuildMember(HandStampEvaluation result, string role, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A result that is not drawable, or has no mesh for the role, fails as an invalid mesh.
        CadMeshData? mesh = result.Drawable ? result.MemberMesh(role) : null;
        if (mesh is null)
        {
            throw new HandStampGenerationException("o.W", "E-HST-MESH-INVALID", Fail());
        }

        token.ThrowIfCancellationRequested();
        // Both arrays are copied, so a caller that changes the returned mesh cannot alter the
        // evaluation's mesh.
        return new CadMeshData(mesh.Vertices.ToArray(), (int[])mesh.TriangleIndices.Clone());
    }

    /// <summary>A connected member's PRINT body, fused: the structural member with its thread band unioned by the family
    /// kernel, or the structural member alone when it has no band.</summary>
    public static CadMeshData PrintMember(HandStampEvaluation result, string role, DeskPlateBooleanKernel kernel, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(kernel);
        CadMeshData mesh = BuildMember(result, role, token);
        // A member without a band is returned without a union, so the kernel is not called.
        CadMeshData? band = HandStampThread.MemberBand(result, role);
        if (band is null)
        {
            return mesh;
        }

        token.ThrowIfCancellationRequested();
        try
        {
            return kernel.Union(new[] { mesh, band }, token);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            throw new HandStampGenerationException("hst.mode", "B-HST-BOOLEAN", HandStampParameterResolver.Phrase("block.boolean"));
        }
    }

    /// <summary>The TEMPLATE-output placement: the envelope centered in XY with its floor at z = 0, or the identity when the
    /// evaluation has no solid.</summary>
    public static CadRigidPose TemplateFrame(HandStampEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.Solid is null)
        {
            return CadRigidPose.Identity;
        }

        HandStampBox3 box = result.EnvelopeBox!.Value;
        // The origin centres the envelope in XY and lifts its floor to z = 0. For X from 10 to 50
        // and Z0 = 5, the origin is x = −30 and z = −5.
        return CadRigidPose.Identity with { Origin = new CadVector3(-(box.X0 + box.X1) / 2, -(box.Y0 + box.Y1) / 2, -box.Z0) };
    }

    /// <summary>The PRINT frame of a pose (the authored output pose by default), turned by a planar rotation (the authored
    /// output rotation by default; a non-finite angle counts as 0).</summary>
    public static CadRigidPose PrintFrame(HandStampEvaluation result, string? pose = null, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        double angle = rotationDegrees ?? result.Spec.Output.Rotation;
        // A NaN or infinite angle is treated as 0 degrees.
        return HandStampOutput.Frame(pose ?? result.Spec.Output.Pose, double.IsFinite(angle) ? angle : 0);
    }

    /// <summary>A member's TEMPLATE-output placement: <see cref="TemplateFrame(HandStampEvaluation)"/> translated by the member's
    /// host-local plan offset.</summary>
    public static CadRigidPose TemplateFrame(HandStampEvaluation result, string role)
    {
        ArgumentNullException.ThrowIfNull(result);
        CadRigidPose frame = TemplateFrame(result);
        return frame with { Origin = frame.Origin + result.MemberOffset(role) };
    }

    /// <summary>A member's PRINT frame: <see cref="PrintFrame(HandStampEvaluation, string?, double?)"/> of its governing pose.</summary>
    public static CadRigidPose MemberPrintFrame(HandStampEvaluation result, string role, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        double angle = rotationDegrees ?? result.Spec.Output.Rotation;
        return HandStampOutput.Frame(HandStampOutput.PoseOf(result, role), double.IsFinite(angle) ? angle : 0);
    }

    /// <summary>The host-local bed layout — each member's STL pose and bed shift. The slots are laid left to right with a fixed
    /// <see cref="PrintGap"/> between them, then the whole run is centered on the bed (x = 0) and floored on it (z = 0).</summary>
    public static IReadOnlyList<HandStampPrintSlot> PrintLayout(HandStampEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        List<HandStampPrintSlot> slots = [];
        double left = 0;
        foreach (string member in result.Members)
        {
            CadMeshData? mesh = result.MemberMesh(member);
            if (mesh is null)
            {
                continue;
            }

            // The printed bounds over the mesh itself in its print frame, not the envelope box.
            CadRigidPose frame = MemberPrintFrame(result, member);
            double minX = double.PositiveInfinity; double maxX = double.NegativeInfinity;
            double minY = minX; double maxY = maxX;
            double minZ = minY; double maxZ = maxY;
            // The bounds come from the mesh vertices turned into the print frame, not from the
            // envelope box. A rotated pose can therefore change the width.
            foreach (CadMeshVertex vertex in mesh.Vertices)
            {
                CadVector3 point = frame.Direction(vertex.Position);
                minX = Math.Min(minX, point.X); maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y); maxY = Math.Max(maxY, point.Y);
                minZ = Math.Min(minZ, point.Z); maxZ = Math.Max(maxZ, point.Z);
            }

            // Each slot floors the mesh at z = 0, centres it on y = 0 and shifts its minimum x to
            // the running left edge. The recorded size is its print-frame extent.
            slots.Add(new HandStampPrintSlot(member, frame, left - minX, -(minY + maxY) / 2, -minZ, new[] { maxX - minX, maxY - minY, maxZ - minZ }, left));
            // The next slot starts one PrintGap past this slot's right edge. For widths 30 and 20,
            // the slots start at 0 and 40, and left ends at 70.
            left += (maxX - minX) + PrintGap;
        }

        // The trailing gap is dropped, so the run spans total. With widths 30 and 20, total is 70
        // − 10 = 60.
        double total = left - PrintGap;
        List<HandStampPrintSlot> centered = [];
        // Every slot moves left by total / 2, which centres the run on x = 0. With the widths
        // above, the lefts become −30 and 10, and the run ends at 30.
        centered.AddRange(slots.Select(s => s with { Dx = s.Dx - total / 2, Left = s.Left - total / 2 }));
        return centered;
    }

    /// <summary>The mesh-validity gate the platform re-applies at the boundary, duplicated so a failure surfaces as a native
    /// code before any sink: the mesh must be a valid single-component solid.</summary>
    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        HandStampSolidResult structure = HandStampSolid.Check(mesh, System.Array.Empty<string>(), token);
        // The mesh must be valid and also form exactly one connected component, so several
        // disjoint shells fail.
        return structure.Valid && structure.Components == 1;
    }

    /// <summary>The type's own identity decision for a saved instance, from its inputs and its members' saved geometry
    /// fingerprints against the current evaluation; decisions are memoized by the inputs they consumed.</summary>
    public static HandStampIdentityState Identity(CadPartSetTemplateInstance instance, IReadOnlyCollection<string>? savedPresent = null)
    {
        ArgumentNullException.ThrowIfNull(instance);
        Dictionary<string, string?> saved/* every member frozen with the instance, even one the document no longer contains */ = instance.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        // By default, "present" means every saved member that has a geometry fingerprint.
        IReadOnlyCollection<string> present = savedPresent ?? saved.Where(p => p.Value is not null).Select(p => p.Key).ToList();
        // The key covers the inputs, the generator version, each saved member's presence and
        // fingerprint, and the rules epoch. A change of epoch therefore misses old entries. A null
        // fingerprint is written as "\0", which keeps it apart from any fingerprint text.
        string cacheKey = string.Concat(instance.InputFingerprint, "|", instance.GeneratorVersion.ToString(System.Globalization.CultureInfo.InvariantCulture), "|",
            string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + (present.Contains(p.Key) ? ":p:" : ":m:") + (p.Value ?? "\0"))),
            "|", HandStampGeometryRules.Epoch.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (IdentityCache.TryGetValue(cacheKey, out HandStampIdentityState cached))
        {
            return cached;
        }

        HandStampEvaluation? result = null;
        try
        {
            result = HandStampEvaluator.EvaluateCached(HandStampInputs.FromOutlines(instance.Parameters, null, instance.TextOutlines), null, default);
        }
        catch (Exception failure) when (failure is InvalidCastException or KeyNotFoundException)
        {
        }

        bool current = result is not null && result.IsValid;
        HandStampIdentityState state = HandStampParameterResolver.IdentityDecide(instance.GeneratorVersion, current, saved, present,
            rule =>
            {
                // No rebuild is offered when evaluation failed or the rule is unknown to the
                // current geometry rules.
                if (result is null || !HandStampGeometryRules.IsKnown(rule))
                {
                    return null;
                }

                try
                {
                    return result.Members.ToDictionary(r => r, r => PlanterGeometry.LocalFingerprint(BuildMember(result, r, default)), StringComparer.Ordinal);
                }
                catch (HandStampGenerationException)
                {
                    return null;
                }
            });
        // Once more than 512 decisions are stored, the whole cache is dropped, which keeps memory
        // bounded. The new decision is then stored.
        if (IdentityCache.Count > 512)
        {
            IdentityCache.Clear();
        }

        IdentityCache[cacheKey] = state;
        return state;
    }

    public static string Fail() => HandStampParameterResolver.Phrase("meshInvalid", HandStampParameterResolver.Phrase("block.mesh"));

    /// <summary>Finished identity decisions, by exactly the inputs they consumed, rebuild included.</summary>
    private static readonly ConcurrentDictionary<string, HandStampIdentityState> IdentityCache = new(StringComparer.Ordinal);
}
