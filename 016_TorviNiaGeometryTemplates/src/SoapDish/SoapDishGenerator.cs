/*
 * Turns a soap dish request into a validated part-set instance by building one mesh per member
 * role, checking each mesh, choosing a print pose, and recording measured and modelled sizes as
 * stats. Generate resolves or reuses the model, then for each role calls BuildMember for the
 * boolean work and Gate for topology and envelope checks, before computing fingerprints and
 * revisions. BuildDiagnostic and BuildSection reuse BuildMember for invalid-but-drawable previews
 * and for cut views. The only shared state is the boolean kernel passed to the constructor.
 * Failures surface as SoapDishGenerationException carrying a parameter field and a code.
 */
namespace TorviNia.Geometry.Templates.SoapDish;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using Clipper2Lib;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.HeadphoneStand;

public sealed class SoapDishGenerator
{
    /// <summary>
    /// Kernel used for every subtract and union; it is set once in the constructor and not
    /// null-checked there.
    /// </summary>
    private readonly DeskPlateBooleanKernel kernel;

    public SoapDishGenerator(DeskPlateBooleanKernel kernel)
    {
        this.kernel = kernel;
    }

    /// <summary>
    /// Allowed gap per bounding face between the built mesh and the model's envelope; with an
    /// expected X0 of 10, a lower X of 10.004 passes and 10.006 throws.
    /// </summary>
    public const double EnvelopeAgreement = 0.005;

    public CadPartSetTemplateInstance Generate(SoapDishGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        IReadOnlyDictionary<string, TemplateParameterValue> parameters = request.Parameters;
        // A model supplied on the request is used as is; otherwise one is evaluated from the
        // parameters through the cached resolver.
        SoapDishModel model = request.Model
            ?? SoapDishParameterResolver.EvaluateCached(parameters, token);
        if (!model.IsValid)
        {
            // Only the first issue is reported, even when the model holds several.
            TemplateValidationIssue issue = model.Issues[0];
            throw new SoapDishGenerationException(issue.ParameterId, issue.Code, issue.Message);
        }
        token.ThrowIfCancellationRequested();
        List<CadPartSetTemplateOutput> outputs = [];
        Dictionary<string, double> stats = new(StringComparer.Ordinal) { ["geometry.version"] = 1 };
        foreach (string role in model.Members)
        {
            token.ThrowIfCancellationRequested();
            // Build and Gate run before any output is added, so a failing member aborts the whole
            // call and nothing partial is returned.
            CadMeshData mesh = BuildMember(model, role, token);
            Gate(model, role, mesh, token);
            // The fingerprint is taken on the mesh shifted down by LocalZ(role), so the member's Z
            // placement is removed before hashing.
            string local = SoapDishGeometry.LocalFingerprint(
                TemplateMeshOperations.Translate(mesh, 0, 0, -model.LocalZ(role)));
            SoapDishPoseCandidate pose = SoapDishPrintPose.Choose(model, role, mesh);
            // The area of every candidate pose is recorded, not only the one Choose picked.
            foreach (SoapDishPoseCandidate candidate in SoapDishPrintPose.Candidates(model, role, mesh))
                stats[role + ".overhang." + candidate.Id] = candidate.Area;
            (CadVector3 lower, CadVector3 upper) =
                DeskPlateGeometryKit.Bounds(DeskPlateGeometryKit.Transform(mesh, pose.Frame));
            stats[role + ".x"] = upper.X - lower.X;
            stats[role + ".y"] = upper.Y - lower.Y;
            stats[role + ".z"] = upper.Z - lower.Z;
            // A missing or empty item id aborts generation, even after earlier members were built.
            if (!request.ItemIds.TryGetValue(role, out Guid itemId) || itemId == Guid.Empty)
                throw new InvalidOperationException("缺少成员物品身份。");
            string memberName = request.MemberNames.TryGetValue(role, out string? name)
                ? name : request.SuiteName;
            string meshFingerprint = CadTemplateInstance.Hash(mesh);
            outputs.Add(new CadPartSetTemplateOutput(role, itemId, memberName, mesh,
                pose.Frame, meshFingerprint)
            {
                PrintPose = pose.Id,
                GeometryFingerprint = local,
                Revision = Revision(request.Previous?.Output(role), local, meshFingerprint),
            });
        }
        // The envelope and member sizes are read as three components in x, y, z order.
        double[] envelope = model.EnvelopeSize;
        stats["env.x"] = envelope[0];
        stats["env.y"] = envelope[1];
        stats["env.z"] = envelope[2];
        foreach (string role in model.Members)
        {
            double[] size = model.MemberSizes[role];
            stats[role + ".asm.x"] = size[0];
            stats[role + ".asm.y"] = size[1];
            stats[role + ".asm.z"] = size[2];
        }
        SoapDishCapacity? capacity = model.Capacity;
        if (capacity is not null)
        {
            stats["cap.volume"] = capacity.Volume;
            stats["cap.recommended"] = capacity.RecommendedVolume;
            stats["cap.overflow"] = capacity.OverflowZ;
            stats["cap.recZ"] = capacity.RecommendedZ;
        }
        SoapDishSpout? spout = model.Spout;
        if (spout is not null)
            stats["spout.tip"] = spout.TipSolid;
        SoapDishLift? lift = model.Lift;
        if (lift is not null)
        {
            stats["lift.soap"] = lift.SoapRise;
            stats["lift.support"] = lift.SupportRise;
        }
        if (model.Two)
        {
            stats["zs"] = model.Zs;
            stats["zTop"] = model.ZTop;
        }
        stats["slope.rise"] = model.Slope.Rise;
        stats["slope.length"] = model.Slope.Length;
        // Drops notes with the two listed codes, removes repeated messages by ordinal comparison,
        // and keeps at most the first eight.
        List<string> warnings = model.Notes
            .Where(n => n.Code is not ("N-SDH-DEF90" or "N-SDH-DORMANT-FIELD"))
            .Select(n => n.Message)
            .Distinct(StringComparer.Ordinal)
            .Take(8)
            .ToList();
        Dictionary<string, TemplateParameterValue> retained = parameters.ToDictionary(
            p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Outline, region and QR dictionaries stay empty for this template but still feed both the
        // instance and its input fingerprint.
        Dictionary<string, TemplateTextOutline> outlines =
            new(StringComparer.Ordinal);
        Dictionary<string, TemplateVectorRegion> regions =
            new(StringComparer.Ordinal);
        Dictionary<string, TemplateQrCodeSnapshot> qrCodeRegistrations =
            new(StringComparer.Ordinal);
        // The input fingerprint covers the parameters, the empty collections, each role with its
        // item id, and the origin; no mesh is passed to it.
        CadPartSetTemplateInstance instance = new(
            request.InstanceId, "kitchen-bath.soap-dish", 1, 1, 1,
            retained, outlines, regions, qrCodeRegistrations, outputs, request.Origin, stats, warnings, request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint(
                "kitchen-bath.soap-dish", retained, outlines, regions, qrCodeRegistrations,
                outputs.Select(x => (x.Role, x.ItemId)), request.Origin, 1))
        {
            ResultVersion = request.ResultVersion,
        };
        // The assembled instance is checked before being returned; anything Validate throws
        // propagates to the caller.
        instance.Validate();
        return instance;
    }

    public CadMeshData BuildMember(
        SoapDishModel model, string role, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        IReadOnlyList<(CadMeshData Outer, IReadOnlyList<CadMeshData> Inner)> solids =
            SoapDishGeometry.MemberSolids(model, role);
        // A role that yields no solids is a mesh failure and never reaches the kernel.
        if (solids.Count == 0)
            throw new SoapDishGenerationException(Field(model), "B-SDH-MESH", Fail(role));
        try
        {
            List<CadMeshData> solidsOut = new(solids.Count);
            foreach ((CadMeshData outer, IReadOnlyList<CadMeshData> inner) in solids)
            {
                token.ThrowIfCancellationRequested();
                // Cutters are subtracted only when a solid has any; otherwise the outer mesh is
                // used directly.
                solidsOut.Add(inner.Count > 0
                    ? kernel.Subtract(outer, inner, token)
                    : outer);
            }
            // A single solid is returned without a union call.
            return solidsOut.Count == 1 ? solidsOut[0]
                : kernel.Union(solidsOut, token);
        }
        catch (Exception exception) when (
            exception is (InvalidDataException or InvalidOperationException)
            and not SoapDishGenerationException)
        {
            throw new SoapDishGenerationException(
                Field(model), "B-SDH-BOOLEAN", Fail(role));
        }
    }

    public IReadOnlyDictionary<string, CadMeshData>? BuildDiagnostic(
        SoapDishModel model, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Returns null unless the model is invalid yet drawable, has geometry and has a status.
        // BuildMember can still throw for any role.
        if (model.IsValid || !model.Drawable || !model.HasGeometry
            || model.Status is null)
            return null;
        Dictionary<string, CadMeshData> meshes = new(StringComparer.Ordinal);
        foreach (string role in model.Members)
            meshes[role] = BuildMember(model, role, token);
        return meshes;
    }

    public CadMeshData BuildSection(
        SoapDishModel model, string role, CadMeshData? mesh = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.HasGeometry)
            throw new InvalidOperationException("只有求得几何才能剖切。");
        // A prebuilt mesh can be passed in to skip rebuilding the member.
        CadMeshData solid = mesh ?? BuildMember(model, role, token);
        double plane = SectionU(model);
        const double Extent = 1000;
        // The slab runs 1000 units along u from the plane; when SectionKeepsLow is true it covers
        // u from plane to plane+1000, so the side below the plane remains. With a plane of 12 that
        // is 12 to 1012.
        double x0 = SectionKeepsLow(model) ? plane : plane - Extent;
        double x1 = x0 + Extent;
        // Corners are mapped through ToUse before ordering, so the cut is defined in model u
        // coordinates and applied in the mesh's frame; Z spans -1000 to 1000.
        CadMeshData slab = HeadphoneStandGeometry.Prism(
            SoapDishGeometry.Canonical(new CadVector2[]
            {
                new CadVector2(x0, -Extent), new CadVector2(x1, -Extent),
                new CadVector2(x1, Extent), new CadVector2(x0, Extent),
            }.Select(q => model.ToUse(q))), 'z', -Extent, Extent);
        try
        {
            return kernel.Subtract(solid, [slab], token);
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException)
        {
            throw new SoapDishGenerationException(Field(model), "B-SDH-BOOLEAN", Fail(role));
        }
    }

    public static double SectionU(SoapDishModel model)
    {
        // The cut sits at Uo for drained models and at u = 0 otherwise.
        return model.Drain ? model.Uo : 0;
    }

    public static bool SectionKeepsLow(SoapDishModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Maps the unit u axis; the result is true when it points mostly toward +X or −Y, so
        // (0,−1) gives true and (−1,0) gives false.
        CadVector2 along = model.ToUse(new CadVector2(1, 0));
        return along.X > .5 || along.Y < -.5;
    }

    private static void Gate(
        SoapDishModel model, string role, CadMeshData mesh, CancellationToken token)
    {
        // Analysis is read-only, so the mesh is checked but not repaired.
        StlMeshTopologyReport report =
            StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        bool valid = true;
        try
        {
            StlMeshValidator.Validate(mesh);
        }
        catch (InvalidDataException)
        {
            valid = false;
        }
        // Rejects meshes with more than one component, validator failures, open surfaces, or zero
        // or negative volume.
        if (report.ConnectedComponentCount > 1 || !valid
            || !report.IsWatertight || report.SignedVolume <= 0)
            throw new SoapDishGenerationException(Field(model), "B-SDH-MESH", Fail(role));
        (CadVector3 lower, CadVector3 upper) =
            DeskPlateGeometryKit.Bounds(mesh);
        // The indexer throws KeyNotFoundException if the model has no envelope for the role.
        SoapDishEnvelope expected = model.MemberEnvelopes[role];
        if (Math.Abs(lower.X - expected.X0) > EnvelopeAgreement
            || Math.Abs(upper.X - expected.X1) > EnvelopeAgreement
            || Math.Abs(lower.Y - expected.Y0) > EnvelopeAgreement
            || Math.Abs(upper.Y - expected.Y1) > EnvelopeAgreement
            || Math.Abs(lower.Z - expected.Z0) > EnvelopeAgreement
            || Math.Abs(upper.Z - expected.Z1) > EnvelopeAgreement)
            throw new SoapDishGenerationException(
                Field(model), "B-SDH-OUTLINE", Outline(role));
    }

    private static int Revision(
        CadPartSetTemplateOutput? previous, string local, string mesh)
    {
        if (previous is null)
            return 1;
        string? before = previous.GeometryFingerprint;
        // Compares geometry fingerprints when the previous output has one, otherwise mesh hashes.
        // A match keeps the previous revision, or 1 if it has none; a change adds one, so 3
        // becomes 4 and a missing revision becomes 2.
        return (before is not null ? before == local : previous.MeshFingerprint == mesh)
            ? previous.Revision ?? 1 : previous.Revision.GetValueOrDefault(1) + 1;
    }

    private static string Field(SoapDishModel model)
    {
        // The error field depends on Two, so it points at the parameter that sets height for the
        // current layout.
        return model.Two ? "t.hs" : "H";
    }

    /// <summary>
    /// The role's display name is prefixed to a fixed message used for both mesh and boolean
    /// failures.
    /// </summary>
    public static string Fail(string role) =>
        SoapDishTemplateDefinition.RoleName(role)
        + "融合结果未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸后重试。";

    /// <summary>
    /// Same pattern as Fail, with a message used when a mesh's bounds disagree with its envelope.
    /// </summary>
    public static string Outline(string role) =>
        SoapDishTemplateDefinition.RoleName(role)
        + "实际网格外形与解析包络不一致，本次未更新，保持上次有效结果；请调整尺寸后重试。";
}

/// <summary>
/// Carries the parameter field, error code and an optional correction. It derives from
/// InvalidOperationException, so handlers for that type also catch it.
/// </summary>
public sealed class SoapDishGenerationException : InvalidOperationException
{
    public SoapDishGenerationException(
        string field, string code, string message, string? correction = null)
        : base(message)
    {
        Field = field;
        Code = code;
        Correction = correction;
    }

    public string Field { get; }
    public string Code { get; }
    public string? Correction { get; }
}
