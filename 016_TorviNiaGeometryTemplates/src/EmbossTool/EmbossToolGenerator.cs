using System;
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

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>Rebuilds output meshes from a validated evaluation. Callers supply exact inputs and a result.</summary>
public static class EmbossToolGenerator {
    private const string MeshCode = "N-EMB-MESH-INVALID";

    /// <summary>Millimeters between members in the canonical print slots.</summary>
    public const double PrintGap = 10;

    /// <summary>Returns identity inputs for an exact request; it never evaluates impressions.</summary>
    public static EmbossToolInputs Inputs(EmbossToolGenerationRequest request) {
        ArgumentNullException.ThrowIfNull(request);
        return EmbossToolInputs.FromOutlines(request.Parameters, raw: null, outlines: request.TextOutlines);
    }

    /// <summary>Generates a committed multi-output craft template from a current valid evaluation.</summary>
    public static CadPartSetTemplateInstance Generate(EmbossToolGenerationRequest request, CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(request);
        var parameters = request.Parameters;
        // A current result is used as it stands; only a request without a result is evaluated here.
        var result = request.Result ?? EmbossToolEvaluator.EvaluateCached(Inputs(request), request.Device, token);
        // A pending evaluation is refused rather than waited on, so generation never commits a
        // half-finished result.
        if (result.Pending)
            throw new EmbossToolGenerationException(FallbackField(result), "B-EMB-BUSY", EmbossToolParameterResolver.Phrase("block.busy"));
        if (!result.IsValid) {
            var native = result.Issues.FirstOrDefault(i => i.IsError);
            // The first error issue supplies the field, code and message. Without one, the generic
            // mesh failure and the style's fallback field are used.
            throw new EmbossToolGenerationException(native?.Field ?? FallbackField(result), native?.NativeCode ?? MeshCode,
                native?.Message ?? Fail());
        }
        token.ThrowIfCancellationRequested();
        var members = result.Members;
        // Members must match the style's declared list in order. Each must map to a non-empty item
        // id, and the ids must be pairwise distinct; otherwise outputs could collide or lose
        // identity.
        if (!members.SequenceEqual(EmbossToolTemplateDefinition.MembersOf(result.Spec.Style))
            || members.Any(r => !request.ItemIds.TryGetValue(r, out var id) || id == Guid.Empty)
            || members.Select(r => request.ItemIds[r]).Distinct().Count() != members.Count)
            throw new EmbossToolGenerationException(FallbackField(result), MeshCode, Fail());

        var rule = EmbossToolGeometryRules.Current;
        var env = result.EnvelopeSize;
        var placement = Placement(result);
        var fields = new Dictionary<string, double>(StringComparer.Ordinal) {
            ["geometry.version"] = rule, ["env.x"] = env[0], ["env.y"] = env[1], ["env.z"] = env[2],
            ["envelope.x"] = env[0], ["envelope.y"] = env[1],
            ["place.x"] = placement.Origin.X, ["place.y"] = placement.Origin.Y, ["place.z"] = placement.Origin.Z,
            ["texture.area"] = result.Model.TextureArea,
        };
        var migrating = request.MigrationHow is not null && request.Previous is not null;
        var outputs = new List<CadPartSetTemplateOutput>();
        var fingerprints = new Dictionary<string, (string Head, string Body, bool Same, int Head0, int Head1)>(StringComparer.Ordinal);
        foreach (var role in members) {
            var local = BuildMember(result, role, token);
            // Every member must pass the export gate before anything is committed. One failing
            // member aborts the whole set.
            if (!MeshPassesGate(local, token))
                throw new EmbossToolGenerationException(FallbackField(result), MeshCode, Fail());
            var localFingerprint = PlanterGeometry.LocalFingerprint(local);
            // All members share the single envelope placement, so they keep their relative
            // positions in world space.
            var world = DeskPlateGeometryKit.Transform(local, placement);
            var frame = PrintFrame(result, role);
            var print = EmbossToolOutput.Envelope(result, role);
            var part = result.Part(role);
            fields[role + ".x"] = part.Size[0];
            fields[role + ".y"] = part.Size[1];
            fields[role + ".z"] = part.Size[2];
            fields[role + ".print.x"] = print[0];
            fields[role + ".print.y"] = print[1];
            fields[role + ".print.z"] = print[2];
            fields[role + ".volume"] = part.Volume;
            var worldHash = CadTemplateInstance.Hash(world);
            var previousOutput = request.Previous?.Output(role);
            var version = previousOutput is not null
                ? EmbossToolParameterResolver.VersionPlan(request.Previous!.ResultVersion, false, migrating,
                    new Dictionary<string, (int? PreviousRevision, bool Changed, bool KnownPrevious)>(StringComparer.Ordinal) {
                        // A missing stored revision is treated as 1. A change is judged by the
                        // local geometry fingerprint when one was saved, and otherwise by the
                        // world mesh hash.
                        [role] = ((int?)previousOutput.Revision ?? 1,
                            previousOutput.GeometryFingerprint is not null
                                ? previousOutput.GeometryFingerprint != localFingerprint
                                : previousOutput.MeshFingerprint != worldHash, true),
                    }).Members[role].To
                : 1;
            // The notice is recorded only when migrating and the role had a saved output. Roles
            // new to this instance get no fingerprint entry.
            if (migrating && previousOutput is not null)
                // World hashes are not comparable across a geometry rule change, so the notice
                // decides with the content-preferring identity the state transition uses.
                fingerprints[role] = (
                    previousOutput.GeometryFingerprint ?? "",
                    localFingerprint,
                    previousOutput.GeometryFingerprint == localFingerprint,
                    previousOutput.Revision ?? 1,
                    version);
            outputs.Add(new(role, request.ItemIds[role],
                request.Names.GetValueOrDefault(role) is { Length: > 0 } name && !string.IsNullOrWhiteSpace(name)
                    ? name
                    : EmbossToolTemplateDefinition.RoleName(role),
                world, frame, worldHash) {
                PrintPose = EmbossToolTemplateDefinition.PoseKey(role, EmbossToolParameterResolver.Pose(parameters, role)),
                GeometryFingerprint = localFingerprint, Revision = version,
            });
        }
        var definition = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (migrating) {
            var migration = new EmbossToolMigration(
                request.MigrationAt ?? DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                request.MigrationHow!,
                request.Previous!.GeneratorVersion > 0 ? request.Previous.GeneratorVersion : null, rule,
                request.Previous.ResultVersion, request.ResultVersion,
                fingerprints);
            definition["id.log"] = new TemplateTextValue(EmbossToolParameterResolver.AppendMigration(definition, migration));
        }
        // Notes with the two listed codes are dropped, as are notes over 400 characters. The rest
        // are deduplicated and capped at eight.
        var notes = result.Notes.Where(n => n.Code is not ("def90" or "realUnverified")).Select(n => n.Message).Where(n => n.Length <= 400).Distinct().Take(8).ToList();
        var definitionOutlines = request.TextOutlines?.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        var regions = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        var codes = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        var identities = outputs.Select(o => (o.Role, o.ItemId)).ToArray();
        var instance = new CadPartSetTemplateInstance(request.InstanceId, "craft.emboss-tool",
            1, rule, 1, definition, definitionOutlines,
            regions, codes, outputs, request.Origin, fields, notes, request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint("craft.emboss-tool", definition, definitionOutlines, regions, codes, identities, request.Origin, 1)) { ResultVersion = request.ResultVersion };
        // Empty source collections are stored as null so that absent and empty are treated the
        // same.
        instance = instance with
        {
            PatternSources = request.PatternSources is { Count: > 0 } sources ? sources : null,
            ImageSources = request.ImageSources is { Count: > 0 } images ? images : null
        };
        // Validation runs after the sources are assigned, so those sources are covered by the
        // check.
        instance.Validate();
        return instance;
    }

    /// <summary>Builds exactly one committed member mesh: authored model coordinates.</summary>
    public static CadMeshData BuildMember(EmbossToolEvaluation result, string role, CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(result);
        var member = result.Drawable ? result.Part(role) : null;
        if (member is null) throw new EmbossToolGenerationException(FallbackField(result), MeshCode, Fail());
        token.ThrowIfCancellationRequested();
        var mesh = member.Mesh;
        // The vertices and indices are copied so the committed output never shares arrays with the
        // evaluation.
        return new([.. mesh.Vertices], (int[])mesh.TriangleIndices.Clone());
    }

    /// <summary>Returns the pose that centers the envelope in X and Y and rests its bottom on Z=0.</summary>
    public static CadRigidPose Placement(EmbossToolEvaluation result) {
        ArgumentNullException.ThrowIfNull(result);
        var box = result.EnvelopeBox!.Value;
        return CadRigidPose.Identity with {
            Origin = new(-(box.X0 + box.X1) / 2, -(box.Y0 + box.Y1) / 2, -box.Z0),
        };
    }

    /// <summary>
    /// The frame a member actually leaves the generator in. Member meshes stay in the authored model
    /// frame, and every one commits through the shared envelope placement, so that placement is the
    /// committed output frame for every role alike.
    /// </summary>
    public static CadRigidPose TemplateFrame(EmbossToolEvaluation result, string role) {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(role);
        return Placement(result);
    }

    /// <summary>Returns the committed print slot pose for one member, in millimeters. It only regroups committed member meshes; it never alters member geometry.</summary>
    public static CadRigidPose PrintFrame(EmbossToolEvaluation result, string role, string? pose = null, double? rotationDegrees = null) {
        ArgumentNullException.ThrowIfNull(result);
        return EmbossToolOutput.Frame(role, pose ?? result.Spec.Output.Pose(role), rotationDegrees ?? result.Spec.Output.Rotation);
    }


    /// <summary>Lays all committed members out for one print in a single row, resting on Z=0 and
    /// separated by <see cref="PrintGap"/>: the canonical multi-member print layout, named as printing.
    /// It only regroups committed member meshes; no frozen member geometry is altered.</summary>
    public static IReadOnlyList<EmbossToolPrintSlot> PrintLayout(EmbossToolEvaluation result) {
        ArgumentNullException.ThrowIfNull(result);
        var slots = new List<EmbossToolPrintSlot>();
        var right = 0.0;
        foreach (var role in result.Members) {
            var frame = PrintFrame(result, role);
            double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
            double minY = minX, maxY = maxX;
            double minZ = minX, maxZ = maxX;
            foreach (var vertex in result.Part(role).Mesh.Vertices) {
                // Only the frame's rotation is applied here. The translation is then set by the
                // slot offsets.
                var position = frame.Direction(vertex.Position);
                minX = Math.Min(minX, position.X); maxX = Math.Max(maxX, position.X);
                minY = Math.Min(minY, position.Y); maxY = Math.Max(maxY, position.Y);
                minZ = Math.Min(minZ, position.Z); maxZ = Math.Max(maxZ, position.Z);
            }
            // Dx shifts the slot so its minimum X lands on the running right edge; Dy centers it
            // in Y and Dz rests its bottom on Z=0. Dx and Left are re-centered on the whole row
            // below.
            slots.Add(new(role, frame, right - minX, -(minY + maxY) / 2, -minZ,
                [maxX - minX, maxY - minY, maxZ - minZ], right));
            // The running edge advances by this member's width plus the gap. With widths 40 and
            // 30, the second slot starts at 50 and the final value is 90.
            right += maxX - minX + PrintGap;
        }
        // The row's true width drops the trailing gap: 90 - 10 = 80 for that example. It is only
        // used once slots exist; with no members the loop adds nothing, so the value is
        // irrelevant.
        var total = right - PrintGap;
        var slotList = new List<EmbossToolPrintSlot>();
        // Shifting every slot by half the row width centers the row on X=0. In the example, lefts
        // 0 and 50 become -40 and 10.
        slotList.AddRange(slots.Select(s => s with { Dx = s.Dx - total / 2, Left = s.Left - total / 2 }));
        return slotList.AsReadOnly();
    }

    /// <summary>Runs the same physical validity checks the export/nesting gate uses: triangle
    /// validity, then connectivity and watertightness and positive enclosed volume.</summary>
    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(mesh);
        try {
            StlMeshValidator.Validate(mesh);
        } catch (InvalidDataException) {
            return false;
        }
        var analysis = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        // The mesh must be a single connected piece, watertight, and have a positive signed
        // volume, which rules out inside-out meshes.
        return analysis.ConnectedComponentCount == 1 && analysis.IsWatertight && analysis.SignedVolume > 0;
    }

    /// <summary>
    /// Memoized identity verdicts, keyed by the committed input fingerprint, generator version,
    /// stored member fingerprints and the current geometry epoch.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, EmbossToolIdentityState> IdentityCache = new(StringComparer.Ordinal);

    /// <summary>Classifies one committed instance without writing, evaluating to a gate, or building output.</summary>
    public static EmbossToolIdentityState Identity(CadPartSetTemplateInstance instance,
        IReadOnlyCollection<string>? savedPresent = null) {
        ArgumentNullException.ThrowIfNull(instance);
        var stored = instance.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        savedPresent ??= new List<string>(stored.Where(p => p.Value is not null).Select(p => p.Key));
        // The verdict is pure in its arguments (the current model is ambient), so it is memoized;
        // the cache is cheap to rebuild and is cleared when it grows too large.
        var keyInput = instance.InputFingerprint + "|" + instance.GeneratorVersion.ToString(CultureInfo.InvariantCulture) + "|" +
            string.Join(",", stored.OrderBy(p => p.Key, StringComparer.Ordinal).Select(
                p => p.Key + (savedPresent.Contains(p.Key) ? ":p:" : ":m:") + (p.Value ?? "\0"))) +
            "|" + EmbossToolGeometryRules.Epoch.ToString(CultureInfo.InvariantCulture);
        if (IdentityCache.TryGetValue(keyInput, out var cached)) return cached;
        EmbossToolEvaluation? evaluation = null;
        try {
            evaluation = EmbossToolEvaluator.EvaluateCached(EmbossToolInputs.FromOutlines(
                instance.Parameters, raw: null, outlines: instance.TextOutlines), null);
        } catch (Exception ex) when (ex is InvalidCastException or KeyNotFoundException) {
            // Malformed parameters or evidence envelopes prove nothing; the validity check fails.
        }
        var committedValid = evaluation is { IsValid: true };
        // Current member fingerprints, or null when the rule is unknown or a member cannot be generated.
        Func<int, IReadOnlyDictionary<string, string>?> hashesFor = rule => {
            if (evaluation is null || !EmbossToolGeometryRules.IsKnown(rule)) return null;
            try {
                // Any member that cannot be built makes the whole map null rather than a partial
                // set.
                return evaluation.Members.ToDictionary(r => r, r =>
                    PlanterGeometry.LocalFingerprint(BuildMember(evaluation, r)), StringComparer.Ordinal);
            } catch (EmbossToolGenerationException) {
                return null;
            }
        };
        var state = EmbossToolParameterResolver.IdentityDecide(instance.GeneratorVersion, committedValid, stored, savedPresent, hashesFor);
        // The clear happens before the insert, so the cache holds at most 513 entries. Concurrent
        // callers may race, but the only cost of that is recomputing a verdict.
        if (IdentityCache.Count > 512) IdentityCache.Clear();
        IdentityCache[keyInput] = state;
        return state;
    }

    /// <summary>One stable native failure phrase for renderer and generator catch boundaries.</summary>
    public static string Fail() => EmbossToolParameterResolver.Phrase("block.mesh");

    private static string FallbackField(EmbossToolEvaluation result)
        => result.Spec.IsRoller ? "r.R0" : "o.W";
}
