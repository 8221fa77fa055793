using System.Globalization;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace TorviNia.Geometry.Templates.BagClip;

public sealed class BagClipGenerationException(
    string field,
    string code,
    string message,
    string? correction = null) : InvalidOperationException(message)
{
    public string Field { get; } = field;

    public string Code { get; } = code;

    public string? Correction { get; } = correction;
}

/// <summary>
/// Builds the bag-clip members from the resolved parameters and hands the output back as
/// ordinary mesh roles, each with the frame of its chosen print pose.
/// </summary>
public sealed class BagClipGenerator
{
    /// <summary>Tolerance between a member mesh and its analytic envelope, in millimetres.</summary>
    public const double EnvelopeAgreement = 0.005;

    /// <summary>Closure tolerance for the live-contact volume check, in mm³.</summary>
    public const double CrossVolumeTolerance = 0.001;

    private readonly DeskPlateBooleanKernel obk;

    public BagClipGenerator(DeskPlateBooleanKernel kernel) => obk = kernel;

    /// <summary>
    /// One generation. An invalid model, or any member that fails the watertight / single-shell /
    /// envelope-agreement gate, throws a <see cref="BagClipGenerationException"/>, so a case never
    /// completes with a member missing.
    /// </summary>
    public CadPartSetTemplateInstance Generate(
        BagClipGenerationRequest request,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        IReadOnlyDictionary<string, TemplateParameterValue> values = request.Parameters;
        BagClipModel model = request.Model
                             ?? BagClipParameterResolver.EvaluateCached(values, token);
        if (!model.IsValid)
        {
            // Only the first issue is reported, even when the model carries several.
            TemplateValidationIssue issue = model.Issues[0];
            throw new BagClipGenerationException(issue.ParameterId, issue.Code, issue.Message);
        }

        token.ThrowIfCancellationRequested();
        List<CadPartSetTemplateOutput> outputs = [];
        Dictionary<string, CadMeshData> solids = new(StringComparer.Ordinal);
        Dictionary<string, double> evidence = new(StringComparer.Ordinal)
        {
            ["geometry.version"] = 1.0,
        };

        CadVector3 shift = model.PlacementShift;
        foreach (string role in model.Members)
        {
            token.ThrowIfCancellationRequested();
            // Build and gate run before any output is added, so a failing member throws and no
            // partial output list survives.
            CadMeshData mesh = BuildMember(model, role, token: token);
            Gate(model, role, mesh, token);
            solids[role] = mesh;
            CadVector3 local = model.LocalOrigin(role);
            // The fingerprint is taken after moving the mesh back by its local origin, so it
            // depends on the member's shape and not on where the member sits in the assembly.
            string geometryFingerprint = BagClipGeometry.LocalFingerprint(
                TemplateMeshOperations.Translate(mesh, -local.X, -local.Y, -local.Z));

            BagClipPoseCandidate pose = BagClipPrintPose.Choose(model, role, mesh);
            foreach (BagClipPoseCandidate candidate in BagClipPrintPose.Candidates(model, role, mesh))
            {
                evidence[role + ".overhang." + candidate.Id] = candidate.Area;
            }
            // The placement shift is applied once here; the mesh in solids stays in model
            // coordinates, and the overlap check uses both members in those same coordinates.
            CadMeshData posed = TemplateMeshOperations.Translate(mesh, shift.X, shift.Y, shift.Z);
            (CadVector3 low, CadVector3 high) = DeskPlateGeometryKit.Bounds(
                DeskPlateGeometryKit.Transform(posed, pose.Frame));
            evidence[role + ".x"] = high.X - low.X;
            evidence[role + ".y"] = high.Y - low.Y;
            evidence[role + ".z"] = high.Z - low.Z;

            // A missing or empty item id is a caller error rather than a design error, so it
            // throws a plain InvalidOperationException with no field or code.
            if (!request.ItemIds.TryGetValue(role, out Guid itemId) || itemId == Guid.Empty)
            {
                throw new InvalidOperationException("缺少成员物品身份。");
            }

            string name = request.MemberNames.TryGetValue(role, out string? row)
                ? row
                : request.SuiteName;
            string meshFingerprint = CadTemplateInstance.Hash(posed);
            outputs.Add(new CadPartSetTemplateOutput(role, itemId, name, posed, pose.Frame, meshFingerprint)
            {
                PrintPose = pose.Id,
                GeometryFingerprint = geometryFingerprint,
                Revision = Revision(request.Previous?.Output(role), geometryFingerprint, meshFingerprint),
            });
        }

        // A positive overlap between the two closed members is a mesh defect, not a case to diagnose.
        if (model.Two)
        {
            // Only the first two entries of Members are compared, so this check assumes a
            // two-member model lists exactly its two parts first.
            double overlap = CrossVolume(solids[model.Members[0]], solids[model.Members[1]], token);
            evidence["cross.volume"] = overlap;
            // The overlap must be strictly above 0.001 mm³ to fail; touching faces that leave a
            // sliver within tolerance still pass.
            if (overlap > CrossVolumeTolerance)
            {
                throw new BagClipGenerationException(Field(model), "B-BGC-MESH", CrossFail(overlap));
            }
        }

        double[] envelope = model.EnvelopeSize;
        evidence["env.x"] = envelope[0];
        evidence["env.y"] = envelope[1];
        evidence["env.z"] = envelope[2];
        foreach (string role in model.Members)
        {
            double[] size = model.MemberSizes[role];
            evidence[role + ".asm.x"] = size[0];
            evidence[role + ".asm.y"] = size[1];
            evidence[role + ".asm.z"] = size[2];
        }
        evidence["leff"] = model.Leff;
        evidence["length.total"] = model.Length.Lt;
        evidence["length.k"] = model.Length.K;
        evidence["place.z"] = shift.Z;
        if (model.Space is { } space)
        {
            evidence["space.need"] = space.Need;
        }

        switch (model.Style)
        {
            case "S01":
                evidence["rod.d"] = model.D;
                evidence["sleeve.inner"] = model.Ds;
                evidence["sleeve.length"] = model.SleeveLength;
                if (model.Wrap is { } wrap)
                {
                    evidence["wrap.span"] = wrap.Span;
                    evidence["wrap.gap"] = wrap.Gap;
                }
                break;
            case "S02":
                evidence["clamp.h"] = model.ClampGap;
                evidence["guide"] = model.Guide;
                evidence["slider.length"] = model.SliderLength;
                evidence["base.length"] = model.BaseLength;
                evidence["rib.height"] = model.RibHeight;
                if (model.Delta is { } delta)
                {
                    evidence["delta"] = delta.D;
                }
                break;
            default:
                evidence["jaw.start"] = model.JawStart;
                evidence["jaw.end"] = model.JawEnd;
                evidence["gap.tip"] = model.G0;
                evidence["gap.root"] = model.G0 + model.Toe;
                if (model.Open is { } open)
                {
                    evidence["open.need"] = open.Need;
                }
                break;
        }

        // Two note codes are left out, duplicate messages are reduced to one, and at most eight
        // notices are kept, in their original order.
        var notices = model.Notes
            .Where(n => n.Code is not ("N-BGC-DEF90" or "N-BGC-DORMANT-FIELD"))
            .Select(n => n.Message)
            .Distinct(StringComparer.Ordinal)
            .Take(8)
            .ToList();
        // Parameters are copied into a new ordinal dictionary, so the instance and its input
        // fingerprint do not follow later changes to the request's dictionary.
        var parametersCopy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var textsCopy = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        var regionsCopy = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        var snapshotsCopy = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        var instance = new CadPartSetTemplateInstance(request.InstanceId, "kitchen-bath.bag-clip",
            1,
            1, 1, parametersCopy,
            textsCopy, regionsCopy, snapshotsCopy, outputs, request.Origin, evidence, notices,
            request.SuiteName, CadPartSetTemplateInstance.ComputeInputFingerprint("kitchen-bath.bag-clip",
                parametersCopy, textsCopy, regionsCopy, snapshotsCopy, outputs.Select(x => (x.Role, x.ItemId)),
                request.Origin, 1))
        {
            ResultVersion = request.ResultVersion,
        };
        instance.Validate();
        return instance;
    }

    /// <summary>
    /// One member's fused body, built with the deskPlate kernel. <paramref name="profile"/> swaps
    /// in a deformed profile when one is given; otherwise the source profile the resolver already
    /// derived is used.
    /// </summary>
    public CadMeshData BuildMember(
        BagClipModel model,
        string role,
        IReadOnlyList<CadVector2>? profile = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        IReadOnlyList<CadMeshData> parts;
        try
        {
            parts = BagClipGeometry.MemberSolids(model, role, profile);
        }
        catch (InvalidDataException)
        {
            // An outline that cannot be built surfaces as the member's own outline diagnosis.
            throw new BagClipGenerationException(Field(model), "B-BGC-OUTLINE", Outline(role));
        }
        if (parts.Count == 0)
        {
            throw new BagClipGenerationException(Field(model), "B-BGC-MESH", Fail(role));
        }

        try
        {
            // A single part is returned as it is and never passes through the kernel, so the union
            // and its failure mapping apply only to two or more parts.
            return parts.Count == 1 ? parts[0] : obk.Union(parts, token);
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException
                                               and not BagClipGenerationException)
        {
            throw new BagClipGenerationException(Field(model), "B-BGC-BOOLEAN", Fail(role));
        }
    }

    /// <summary>
    /// The overlap of two member meshes, in mm³: |A| - |A-B|, never below zero.
    /// </summary>
    public double CrossVolume(CadMeshData a, CadMeshData b, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        double whole = BagClipGeometry.Volume(a);
        IReadOnlyList<CadMeshData> minus = [b];
        try
        {
            // Boolean round-off can make the difference slightly larger than the original;
            // clamping at zero keeps such noise from reporting a negative overlap.
            return Math.Max(0.0, whole - BagClipGeometry.Volume(obk.Subtract(a, minus, token)));
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException)
        {
            // Every failure of the overlap Boolean is reported against "len.Le" and the "rod"
            // role, whatever the model's length mode.
            throw new BagClipGenerationException("len.Le", "B-BGC-BOOLEAN", Fail("rod"));
        }
    }

    /// <summary>
    /// Per-member meshes for a generation-failed sample, built under the same mesh rules as a
    /// completed case but without the gate. Returns null when the model is not a drawable,
    /// member-complete generation failure, so the caller falls back to its own placeholder.
    /// </summary>
    public IReadOnlyDictionary<string, CadMeshData>? BuildDiagnostic(
        BagClipModel model,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Diagnostics are built only for a model that failed validation, can still be drawn, has
        // geometry and carries a status; any other model gets null.
        if (model.IsValid || !model.Drawable || !model.HasGeometry || model.Status is null)
        {
            return null;
        }

        Dictionary<string, CadMeshData> meshes = new(StringComparer.Ordinal);
        try
        {
            CadVector3 shift = model.PlacementShift;
            foreach (string role in model.Members)
            {
                meshes[role] = TemplateMeshOperations.Translate(
                    BuildMember(model, role, token: token), shift.X, shift.Y, shift.Z);
            }
        }
        catch (BagClipGenerationException)
        {
            return null;
        }

        return meshes;
    }

    /// <summary>
    /// The body member deformed for display. Returns null for any style but S03, for a strain
    /// not above zero, and when the deformed body cannot be built.
    /// </summary>
    public CadMeshData? BuildElasticDisplay(
        BagClipModel model,
        double strain,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Writing !(strain > 1E-9) also sends a NaN strain to null, which a plain strain <= 1E-9
        // would let through.
        if (model.Style != "S03" || !model.HasGeometry || !(strain > 1E-9))
        {
            return null;
        }

        CadVector3 shift = model.PlacementShift;
        try
        {
            IReadOnlyList<CadVector2> profile = BagClipParameterResolver.DeformedProfile(model, strain);
            return TemplateMeshOperations.Translate(
                BuildMember(model, "body", profile, token), shift.X, shift.Y, shift.Z);
        }
        catch (BagClipGenerationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The cut plane the section view uses. S03 is cut across y at the jaw centre; every other
    /// style is cut across x through the middle of the bag span, or of the segment when there is
    /// no bag span.
    /// </summary>
    public static BagClipSectionPlane SectionPlane(BagClipModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.Style == "S03")
        {
            return new BagClipSectionPlane(1, model.JawWidth / 2.0, false);
        }
        double position = model.BagSpan is { } span ? (span.Item1 + span.Item2) / 2.0 : (model.Segment.Item1 + model.Segment.Item2) / 2.0;
        return new BagClipSectionPlane(0, position, true);
    }

    /// <summary>
    /// The member's solid mesh with everything on the discarded side of its cut plane removed,
    /// computed with the kernel's difference; a failed Boolean surfaces as the member's own
    /// diagnosis.
    /// </summary>
    public CadMeshData BuildSection(
        BagClipModel model,
        string role,
        CadMeshData mesh,
        CadVector3 offset = default,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        BagClipSectionPlane plane = SectionPlane(model);
        CadVector3 shift = model.PlacementShift;
        // The plane position is in model coordinates; adding the placement shift and taking away
        // the offset moves it into the frame the given mesh is in.
        double cut = plane.Position + (plane.Axis == 0 ? shift.X - offset.X : shift.Y - offset.Y);
        // The 2000 mm cutter half-size assumes every member lies well inside ±2000 mm on the uncut
        // axes; geometry beyond that would survive the cut.
        const double reach = 2000.0;
        // KeepLow places the cutter above the cut so the lower side remains; for S03 (KeepLow
        // false) the cutter covers y below the cut and the upper half is kept.
        CadMeshData cutter = plane.Axis == 0
            ? BagClipGeometry.Box(plane.KeepLow ? cut : cut - reach, plane.KeepLow ? cut + reach : cut,
                -reach, reach, -reach, reach)
            : BagClipGeometry.Box(-reach, reach,
                plane.KeepLow ? cut : cut - reach, plane.KeepLow ? cut + reach : cut, -reach, reach);
        try
        {
            return obk.Subtract(mesh, [cutter], token);
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException)
        {
            throw new BagClipGenerationException(Field(model), "B-BGC-BOOLEAN", Fail(role));
        }
    }

    /// <summary>
    /// The member gate: watertight, exactly one shell, positive volume, and an extent matched to
    /// the analytic envelope. A member that fails any of these stops the whole case.
    /// </summary>
    private static void Gate(BagClipModel model, string role, CadMeshData mesh, CancellationToken token)
    {
        StlMeshTopologyReport top = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        bool valid = true;
        try
        {
            StlMeshValidator.Validate(mesh);
        }
        catch (InvalidDataException)
        {
            valid = false;
        }

        // The topology report and the validator are both run, and any one of: more than one
        // component, a validator rejection, an open mesh, or non-positive signed volume fails the
        // member.
        if (top.ConnectedComponentCount > 1 || !valid || !top.IsWatertight || top.SignedVolume <= 0)
        {
            throw new BagClipGenerationException(Field(model), "B-BGC-MESH", Fail(role));
        }

        (CadVector3 low, CadVector3 high) = DeskPlateGeometryKit.Bounds(mesh);
        BagClipEnvelope envelope = model.MemberEnvelopes[role];
        // Each of the six bounding faces must lie within 0.005 mm of the analytic envelope; one
        // face out of range is reported as an outline mismatch, not a mesh defect.
        if (Math.Abs(low.X - envelope.X0) > EnvelopeAgreement
            || Math.Abs(high.X - envelope.X1) > EnvelopeAgreement
            || Math.Abs(low.Y - envelope.Y0) > EnvelopeAgreement
            || Math.Abs(high.Y - envelope.Y1) > EnvelopeAgreement
            || Math.Abs(low.Z - envelope.Z0) > EnvelopeAgreement
            || Math.Abs(high.Z - envelope.Z1) > EnvelopeAgreement)
        {
            throw new BagClipGenerationException(Field(model), "B-BGC-OUTLINE", Outline(role));
        }
    }

    private static int Revision(CadPartSetTemplateOutput? previous, string local, string mesh)
    {
        if (previous is null)
        {
            return 1;
        }

        string? previousLocal = previous.GeometryFingerprint;
        // When the previous output has a geometry fingerprint, only the local geometry decides the
        // revision, so a part that has only been moved keeps its number; the full mesh hash is
        // compared only for outputs without one.
        bool unchanged = previousLocal is not null ? previousLocal == local : previous.MeshFingerprint == mesh;
        return unchanged ? previous.Revision ?? 1 : (previous.Revision ?? 1) + 1;
    }

    private static string Field(BagClipModel model)
        => model.Length?.By == "total" ? "len.Lt" : "len.Le";

    public static string Fail(string role)
        => BagClipTemplateDefinition.RoleName(role) + "融合结果未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸后重试。";

    public static string Outline(string role)
        => BagClipTemplateDefinition.RoleName(role) + "实际网格外形与解析包络不一致，本次未更新，保持上次有效结果；请调整尺寸后重试。";

    public static string CrossFail(double volume)
        => "闭合位置两件真实网格交叠约 "
           + BagClipParameterResolver.R(volume, 3).ToString(CultureInfo.InvariantCulture)
           + " mm³，与解析检查不一致，本次未更新，保持上次有效结果；请调整尺寸后重试。";
}
