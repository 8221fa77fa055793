/*
 * Turns a parameter table into a validated part-set snapshot with one "body" output. Generate
 * resolves and evaluates the parameters, then builds the local mesh and gates it. It picks a print
 * pose from the scored candidates and transforms the mesh into that frame. It then records
 * analysis values and wraps everything with fingerprints and a revision taken from the previous
 * instance. Every rejection surfaces as an exception before a snapshot exists, so callers keep
 * their last result.
 */
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace TorviNia.Geometry.Templates.CableOrganizer;

/// <summary>
/// Carries the offending parameter id, an issue code and optional correction text; Corrections
/// falls back to an empty list when none is given.
/// </summary>
public sealed class CableOrganizerGenerationException(string field, string code, string message, string? correction = null,
    IReadOnlyList<string>? corrections = null) : InvalidOperationException(message)
{
    public string Field { get; } = field;
    public string Code { get; } = code;
    public string? Correction { get; } = correction;
    public IReadOnlyList<string> Corrections { get; } = corrections ?? [];
}

// Generates the cable-organizer body. A candidate mesh is accepted only after it passes the
// manifold check, is watertight, forms a single connected component with positive volume, matches
// the analytic envelope and stays inside the declared rounded outline. Any failure throws and the
// previous valid result stays untouched.
public sealed class CableOrganizerGenerator
{
    private readonly DeskPlateBooleanKernel kernel;
    /// <summary>
    /// Largest absolute gap allowed between each mesh bound and the matching analytic envelope
    /// face.
    /// </summary>
    public const double EnvelopeAgreement = 0.005;
    /// <summary>
    /// A worst outline value down to -1e-6 still passes, which absorbs numerical overshoot;
    /// anything lower fails the gate.
    /// </summary>
    public const double OutlineAgreement = -1e-6;

    public CableOrganizerGenerator(DeskPlateBooleanKernel kernel) => this.kernel = kernel;

    public CadPartSetTemplateInstance Generate(CableOrganizerGenerationRequest request,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var parameters = request.Parameters;
        var resolution = CableOrganizerParameterResolver.Resolve(parameters);
        if (!resolution.IsValid)
        {
            // Only the first resolver issue is reported, and its correction is looked up by that
            // issue's parameter id, yielding null when none is registered.
            var issue = resolution.Issues[0];
            throw new CableOrganizerGenerationException(issue.ParameterId, issue.Code, issue.Message,
                resolution.CorrectionActions.GetValueOrDefault(issue.ParameterId));
        }
        // This runs after parameter validation, so parameter errors take precedence over a missing
        // item identity.
        if (request.ItemId == Guid.Empty) throw new InvalidOperationException("缺少理线夹主体物品身份。");
        token.ThrowIfCancellationRequested();
        var model = CableOrganizerParameterResolver.Evaluate(parameters);
        // The mesh gate runs here, so a bad body throws before pose selection or any snapshot
        // work.
        var local = BuildLocal(model, token);
        // Fingerprinted before the pose transform, so a different print pose alone does not change
        // it.
        var localFingerprint = Fingerprint(local);
        var candidates = CableOrganizerPrintPose.Candidates(model, local);
        var pose = CableOrganizerPrintPose.Choose(candidates);
        var frame = pose.Frame;
        var world = DeskPlateGeometryKit.Transform(local, frame);
        var (minimum, maximum) = DeskPlateGeometryKit.Bounds(world);
        // The "env" and "envelope" keys hold identical values.
        var analysis = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["geometry.version"] = 1,
            ["env.x"] = model.W, ["env.y"] = model.Dp, ["env.z"] = model.H,
            ["envelope.x"] = model.W, ["envelope.y"] = model.Dp, ["envelope.z"] = model.H,
            ["inst.x"] = model.Installed[0], ["inst.y"] = model.Installed[1], ["inst.z"] = model.Installed[2],
            ["routes"] = model.Count
        };
        foreach (var candidate in candidates)
        {
            // Overhang area and part count are stored for every candidate pose, not just the
            // chosen one.
            analysis["body.overhang." + candidate.Id] = candidate.Area;
            analysis["body.overhang." + candidate.Id + ".parts"] = candidate.Parts;
        }
        // These extents come from the world-transformed bounds, so they describe the body in its
        // print pose.
        analysis["print.x"] = maximum.X - minimum.X; analysis["print.y"] = maximum.Y - minimum.Y; analysis["print.z"] = maximum.Z - minimum.Z;
        var output = new CadPartSetTemplateOutput("body", request.ItemId, request.Name, local, frame, CadTemplateInstance.Hash(local))
        {
            PrintPose = pose.Id,
            GeometryFingerprint = localFingerprint,
            Revision = Revision(request.Previous?.Output("body"), localFingerprint, CadTemplateInstance.Hash(local))
        };
        // Two note codes are excluded. Messages are de-duplicated by exact text, and at most eight
        // are kept, in their original order.
        var messages = model.Notes.Where(note => note.Code is not ("N-CLIP-DEF90" or "N-CLIP-DORMANT-FIELD")).Select(note => note.Message).Distinct(StringComparer.Ordinal).Take(8).ToList();
        var table = parameters.ToDictionary(parameter => parameter.Key, parameter => parameter.Value, StringComparer.Ordinal);
        // The input fingerprint is computed over the same table, the same empty text, vector and
        // QR maps, the output's role and item id, and the origin.
        var snapshot = new CadPartSetTemplateInstance(request.InstanceId, "stands-holders.cable-organizer", 1,
            1, 1, table,
            new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal),
            new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal),
            new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal), [output], request.Origin,
            analysis, messages, request.Name,
            CadPartSetTemplateInstance.ComputeInputFingerprint("stands-holders.cable-organizer", table,
                new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal),
                new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal),
                new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal), [(output.Role, output.ItemId)], request.Origin, 1))
        { ResultVersion = request.ResultVersion };
        // If validation throws, no snapshot is returned.
        snapshot.Validate();
        return snapshot;
    }

    // Full body build + mesh gate for a valid model.
    public TorviNia.Core.Models.CadMeshData BuildLocal(CableOrganizerModel model, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.IsValid || !model.HasGeometry) throw new InvalidOperationException("只有有效求值才能生成。");
        var mesh = CableOrganizerGeometry.Body(model, kernel, false, token);
        Gate(model, mesh, token);
        return mesh;
    }

    // Builds the body clipped to the section solid; no mesh gate is applied.
    public TorviNia.Core.Models.CadMeshData BuildSection(CableOrganizerModel model,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.IsValid || !model.HasGeometry) throw new InvalidOperationException("只有有效求值才能生成。");
        return CableOrganizerGeometry.Body(model, kernel, true, token);
    }

    /// <summary>
    /// Checks run in a fixed order: topology, then envelope, then outline. X and Y must be centred
    /// on zero, and Z must span 0 to H. For example, W = 80 requires the minimum X to lie within
    /// 0.005 of -40.
    /// </summary>
    private static void Gate(CableOrganizerModel model, CadMeshData mesh, CancellationToken token)
    {
        var topology = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        var manifoldOk = true;
        // The validator reports a bad mesh by throwing InvalidDataException; that is folded into a
        // flag so it shares the B-CLIP-MESH error with the topology failures.
        try { StlMeshValidator.Validate(mesh); }
        catch (InvalidDataException) { manifoldOk = false; }
        if (!manifoldOk || !topology.IsWatertight || topology.ConnectedComponentCount != 1 || topology.SignedVolume <= 0)
            throw new CableOrganizerGenerationException("W", "B-CLIP-MESH",
                "理线夹主体融合结果未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸、圆角或安装孔后重试。",
                null);
        var (minimum, maximum) = DeskPlateGeometryKit.Bounds(mesh);
        if (Math.Abs(minimum.X + model.W / 2) > EnvelopeAgreement || Math.Abs(maximum.X - model.W / 2) > EnvelopeAgreement
            || Math.Abs(minimum.Y + model.Dp / 2) > EnvelopeAgreement || Math.Abs(maximum.Y - model.Dp / 2) > EnvelopeAgreement
            || Math.Abs(minimum.Z) > EnvelopeAgreement || Math.Abs(maximum.Z - model.H) > EnvelopeAgreement)
            throw new CableOrganizerGenerationException("W", "B-CLIP-MESH",
                "理线夹主体实际网格外形与解析包络不一致，本次未更新，保持上次有效结果；请调整尺寸后重试。",
                null);
        if (CableOrganizerMeasures.OutlineWorst(model, mesh) < OutlineAgreement)
            throw new CableOrganizerGenerationException("rb", "B-CLIP-OUTLINE",
                "理线夹主体有顶点越出声明的圆角外轮廓，本次未更新，保持上次有效结果；请调整圆角或安装区后重试。",
                null);
    }

    /// <summary>
    /// Each coordinate is scaled by a million, rounded with Math.Round's default to-even rule and
    /// stored as a 64-bit integer, so 1.2345674 becomes 1234567. Triangle indices follow as 4-byte
    /// values. The buffer is SHA-256 hashed into lowercase hex, with byte order following
    /// BitConverter's platform endianness.
    /// </summary>
    public static string Fingerprint(Core.Models.CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        var bytes = new List<byte>(mesh.Vertices.Length * 24 + mesh.TriangleIndices.Length * 4);
        foreach (var vertex in mesh.Vertices)
            foreach (var value in new[] { vertex.Position.X, vertex.Position.Y, vertex.Position.Z })
                bytes.AddRange(BitConverter.GetBytes((long)Math.Round(value * 1_000_000)));
        foreach (var index in mesh.TriangleIndices) bytes.AddRange(BitConverter.GetBytes(index));
        return Convert.ToHexStringLower(SHA256.HashData([.. bytes]));
    }

    /// <summary>
    /// With no previous output the revision is 1. Otherwise the geometry fingerprint is compared
    /// when the previous output has one, falling back to the mesh hash. A match keeps the old
    /// revision (null counts as 1), while a difference adds one, so 3 becomes 4.
    /// </summary>
    private static int Revision(CadPartSetTemplateOutput? previous, string local, string mesh)
        => previous is null ? 1
            : (previous.GeometryFingerprint is not null ? previous.GeometryFingerprint == local : previous.MeshFingerprint == mesh)
                ? previous.Revision ?? 1
                : (previous.Revision ?? 1) + 1;
}
