/*
 * Turns template parameters into a single-part desk tray instance. Parameters are resolved and
 * checked, and the caller's text outlines and pattern regions must match the current values before
 * optional floor and front art is laid out. The body, dividers and front relief are fused through
 * the injected boolean kernel, then a notch and the floor engraving are subtracted. The mesh must
 * pass validation, topology and envelope checks before measures, notes and accent tags are
 * attached. Every rejection is raised as DeskTrayGenerationException with a field, a code and an
 * optional correction.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using System.Numerics;

namespace TorviNia.Geometry.Templates.DeskTray;

public sealed class DeskTrayGenerator
{
    /// <summary>
    /// Shared by every Raised, Union and Subtract call in Build; it is supplied only through the
    /// constructor.
    /// </summary>
    private DeskPlateBooleanKernel booleanKernel;
    /// <summary>
    /// Front relief extrusions start at minus this value rather than at zero, so they reach
    /// slightly below the plane the front pose maps them onto.
    /// </summary>
    public const double Embed = 0.02;
    /// <summary>
    /// Floor cutters run from T minus EngraveDepth up to T plus this value, so each cut passes
    /// clear of the floor's top face. For example, T=2 and EngraveDepth=0.6 give a cutter from 1.4
    /// to 2.5.
    /// </summary>
    public const double EngraveClearance = 0.5;
    /// <summary>
    /// This is the largest absolute difference allowed on each axis between the mesh bounds and the
    /// computed envelope; on Z the mesh must span 0 to H.
    /// </summary>
    public const double EnvelopeAgreement = 0.005;
    public DeskTrayGenerator(DeskPlateBooleanKernel kernel) {
        booleanKernel = kernel;
    }
    public CadPartSetTemplateInstance Generate(DeskTrayGenerationRequest request, CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        var values = request.Parameters;
        // Only the first issue is thrown. Its correction is looked up by that issue's parameter id
        // and is null when none exists.
        TemplateParameterResolution resolution = DeskTrayParameterResolver.Resolve(values, null);
        if (!resolution.IsValid) {
            TemplateValidationIssue issue = resolution.Issues[0];
            throw new DeskTrayGenerationException(issue.ParameterId, issue.Code, issue.Message, resolution.CorrectionActions.GetValueOrDefault(issue.ParameterId));
        }
        token.ThrowIfCancellationRequested();
        DeskTrayModel model = DeskTrayParameterResolver.Evaluate(values);
        // A slot is accepted only when an outline exists and its Text equals the current parameter
        // text, so an outline made for older text is rejected. The error names the slot's field
        // (Item2), not the slot id.
        Dictionary<string, TemplateTextOutline> texts = DeskTrayParameterResolver.RequiredTextSlots(values).ToDictionary(slot => slot.Item1, slot =>
        {
            if (!request.Texts.TryGetValue(slot.Item1, out TemplateTextOutline provided) || provided.Text != DeskTrayParameterResolver.T(values, slot.Item1)) {
                throw new DeskTrayGenerationException(slot.Item2, "W-FONT-MISSING", "缺少文字轮廓，请选择本机可用字体。");
            }
            return provided;
        }, StringComparer.Ordinal);
        // A region is accepted only when its AssetId equals the asset the parameters require. Here
        // the error names the pattern id itself.
        Dictionary<string, TemplateVectorRegion> patterns = DeskTrayParameterResolver.RequiredPatterns(values).ToDictionary(p => p.Item1, p =>
        {
            if (!request.Patterns.TryGetValue(p.Item1, out TemplateVectorRegion provided) || provided.AssetId != p.Item2) {
                throw new DeskTrayGenerationException(p.Item1, "W-PATTERN-MISSING", "图案素材缺失，请重新选择图案。");
            }
            return provided;
        }, StringComparer.Ordinal);
        // Floor art is laid out only when FloorDecoration is set. Front art needs both a front
        // area and a positive relief; otherwise both stay null, and Build and Measures skip them.
        DeskTrayArt? floor = model.FloorDecoration ? DeskTrayGeometry.LayoutFloor(values, model, texts, patterns, token) : null;
        DeskTrayArt? front = model.Front is not null && model.FrontRelief > 0
            ? DeskTrayGeometry.LayoutFront(values, model, texts, patterns, token)
            : null;
        token.ThrowIfCancellationRequested();
        CadMeshData mesh = Build(model, floor, front, token);
        // A validator failure is caught as InvalidDataException and folded into the same single
        // rejection as a topology failure, which needs a watertight mesh, one component and
        // positive signed volume.
        StlMeshTopologyReport topology = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        bool exportReady = true;
        try {
            StlMeshValidator.Validate(mesh);
        }
        catch (InvalidDataException) {
            exportReady = false;
        }
        if (!exportReady || !topology.IsWatertight || topology.ConnectedComponentCount != 1 || topology.SignedVolume <= 0)
            throw new DeskTrayGenerationException("layout", "B-TRAY-BODY-FAIL", "托盘融合结果未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整盘沿、隔板或装饰后重试。");
        (CadVector3 min, CadVector3 max) = DeskPlateGeometryKit.Bounds(mesh);
        // This is the highest Y of the front outlines in the front plane, or 0 when there is no
        // front art. It is passed to Envelope so that raised front content is counted in the
        // expected outer bounds.
        double top = front is { All.Length: > 0 } frontForTop ? NameplatePlanarGeometry.Bounds(frontForTop.All).Top : 0;
        DeskTrayBounds envelope = DeskTrayGeometry.Envelope(model, top);
        if (Math.Abs(min.X - envelope.X0) > EnvelopeAgreement || Math.Abs(max.X - envelope.X1) > EnvelopeAgreement
            || Math.Abs(min.Y - envelope.Y0) > EnvelopeAgreement || Math.Abs(max.Y - envelope.Y1) > EnvelopeAgreement
            || Math.Abs(min.Z) > EnvelopeAgreement || Math.Abs(max.Z - model.H) > EnvelopeAgreement)
            throw new DeskTrayGenerationException("layout", "B-TRAY-ENVELOPE", "实际网格外形与完整外形计算不一致，本次未更新；请调整盘沿或前侧内容后重试。");
        // The mesh and env keys added next do not overlap the keys Measures produces, so nothing
        // computed from the model is overwritten.
        var measures = Measures(model, floor, front, top);
        measures["mesh.minX"] = min.X; measures["mesh.maxX"] = max.X;
        measures["mesh.minY"] = min.Y; measures["mesh.maxY"] = max.Y;
        measures["mesh.minZ"] = min.Z; measures["mesh.maxZ"] = max.Z;
        measures["body.volume"] = topology.SignedVolume;
        measures["env.x"] = max.X - min.X; measures["env.y"] = max.Y - min.Y; measures["env.z"] = max.Z - min.Z;
        // At most eight distinct messages are kept, in order of first appearance.
        List<string> notes = [.. model.Notes.Select(n => n.Message).Distinct().Take(8)];
        if (model.Section.Rim == "rolled" && model.Section.Eo > 0)
            notes.Add($"圆润口沿向外凸出 {DeskTrayParameterResolver.F(model.Section.Eo)} mm：底面朝下打印时口沿下方为小悬垂，是否需要支撑以切片检查为准。");
        var accents = new List<TemplateAccentFace>();
        // The front art is tagged as a raised-only face with the relief height. The floor art is
        // tagged as an engraved face with the engrave depth.
        if (front is { All.Length: > 0 } frontArt && model.Front is { } frontArea)
            accents.Add(TemplateAccentFace.RaisedOnly(DeskTrayGeometry.FrontPose(frontArea), frontArt.All, model.FrontRelief));
        if (floor is { All.Length: > 0 } floorArt)
            accents.Add(new TemplateAccentFace(DeskTrayGeometry.FloorPose(model), 1, [], 0, floorArt.All, model.EngraveDepth));
        (var raisedTriangles, var engravedTriangles) = TemplateAccentTagger.TagParts(mesh, accents, token);
        // Engraved triangles are encoded only when there are any. Accent planes are left null when
        // a rolled rim protrudes by more than 1e-6.
        var output = new CadPartSetTemplateOutput(
            "body",
            request.ItemId,
            request.Name,
            mesh,
            CadRigidPose.Identity,
            CadTemplateInstance.Hash(mesh))
        { PrintPose = "open-up",
          AccentTriangles = TemplateAccentTriangles.Encode(raisedTriangles),
          AccentEngravedTriangles = engravedTriangles.Length == 0 ? null : TemplateAccentTriangles.Encode(engravedTriangles),
          AccentPlanes = model.Section.Rim == "rolled" && model.Section.Eo > 1e-6 ? null : TemplateAccentTagger.Planes(accents),
          AccentEngraved = TemplateAccentTagger.Engraved(accents) };
        // The fingerprint is computed over the same parameters, texts, patterns, empty QR set,
        // output role and id, and origin that the instance stores.
        var instanceParameters = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var qrCodes = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        CadPartSetTemplateInstance instance = new(
            request.InstanceId,
            "containers.desk-tray",
            1,
            1,
            1,
            instanceParameters,
            texts,
            patterns,
            qrCodes,
            [output],
            request.Origin,
            measures,
            notes,
            request.Name,
            CadPartSetTemplateInstance.ComputeInputFingerprint("containers.desk-tray", instanceParameters, texts, patterns, qrCodes, [(output.Role, output.ItemId)], request.Origin, 1))
        { ResultVersion = request.ResultVersion };
        // The assembled instance is validated before it is returned, so its exceptions reach the
        // caller.
        instance.Validate();
        return instance;
    }

    /// <summary>
    /// Solids are fused first and cutters are subtracted afterwards. The order matters: a notch cut
    /// before dividers were unioned would be refilled by them.
    /// </summary>
    private CadMeshData Build(DeskTrayModel model, DeskTrayArt? floor, DeskTrayArt? front, CancellationToken token) {
        var bodies = new List<CadMeshData> { DeskTrayGeometry.Body(model, token) };
        bodies.AddRange(DeskTrayGeometry.Dividers(model, token));
        if (front is { All.Length: > 0 } frontArt && model.Front is { } frontArea) {
            // Front text and pattern outlines are extruded in the local plane, and each resulting
            // body is moved into the front pose before the union. A section that does not close is
            // reported against frText or frPat.
            foreach (var relief in booleanKernel.Raised([
                ("frText", frontArt.Text), ("frPat", frontArt.Pattern)],
                -Embed,
                model.FrontRelief,
                static (field, _) => new DeskTrayGenerationException(field, "B-SECTION-OPEN", "文字或图案截面挤出后不闭合，本次未更新，保持上次有效结果；可更换字体、调整字高或图案后重试。"),
                token)) bodies.Add(DeskPlateGeometryKit.Transform(relief, DeskTrayGeometry.FrontPose(frontArea)));
        }
        // The union is skipped when the body is the only solid.
        CadMeshData mesh = bodies.Count == 1 ? bodies[0] : booleanKernel.Union(bodies, token);
        token.ThrowIfCancellationRequested();
        List<CadMeshData> cutters = [];
        if (model.Notch is not null) cutters.Add(DeskTrayGeometry.Notch(model, token));
        // Floor engraving cutters are extruded as raised solids between the engrave floor and just
        // above T. They are then subtracted together with the notch.
        if (floor is { All.Length: > 0 } floorArt)
            cutters.AddRange(booleanKernel.Raised([("flText", floorArt.Text), ("flPat", floorArt.Pattern)], model.T - model.EngraveDepth, model.T + EngraveClearance,
                static (field, _) => new DeskTrayGenerationException(field, "B-SECTION-OPEN", "文字或图案截面挤出后不闭合，本次未更新，保持上次有效结果；可更换字体、调整字高或图案后重试。"),
                token));
        // When there are no cutters, the fused mesh is returned unchanged.
        return cutters.Count == 0 ? mesh : booleanKernel.Subtract(mesh, cutters, token);
    }

    /// <summary>
    /// This collects the reported dimensions from the model and laid-out art. frontTop is the same
    /// value used to compute the envelope.
    /// </summary>
    private static Dictionary<string, double> Measures(DeskTrayModel model, DeskTrayArt? floor, DeskTrayArt? front, double frontTop) {
        var section = model.Section;
        var measures = new Dictionary<string, double>(StringComparer.Ordinal) {
            ["outer.w"] = model.Outer.Width, ["outer.d"] = model.Outer.Depth, ["outer.s"] = model.S,
            ["open.w"] = model.Opening.Width, ["open.d"] = model.Opening.Depth,
            ["floor.w"] = model.Floor.Width, ["floor.d"] = model.Floor.Depth, ["net.depth"] = model.NetDepth,
            ["h"] = model.H, ["t"] = model.T, ["wall.t"] = section.Tw, ["wall.horizontal"] = section.WallHorizontal,
            ["n.open"] = section.NOpen, ["n.bottom"] = section.NBottom, ["n.floor"] = section.NFloor,
            ["zones"] = model.Zones.Count, ["dividers"] = model.Dividers.Count, ["divider.t"] = model.Td,
            ["front.protrusion"] = Math.Max(0, model.Outer.Y0 - model.EnvelopeY0), ["residual.floor"] = model.ResidualFloor
        };
        // One width and depth pair is added per zone, keyed zone0.w, zone0.d, zone1.w and so on.
        for (var i = 0; i < model.Zones.Count; i++) { measures[$"zone{i}.w"] = model.Zones[i].Width; measures[$"zone{i}.d"] = model.Zones[i].Depth; }
        if (model.Notch is { } notch) {
            measures["notch.w"] = notch.Width; measures["notch.drop"] = notch.Drop;
            measures["notch.bottom"] = model.H - notch.Drop; measures["notch.offset"] = notch.Offset;
            // This is the wall height left under the notch above the floor. For example, H=40,
            // Drop=15 and T=2 give 23.
            measures["notch.residual"] = model.H - notch.Drop - model.T;
        }
        // Size and centre keys are written whenever floor art exists. Outline bound keys are added
        // only when there is at least one outline.
        if (floor is { } flatArt) {
            measures["floor.label.h"] = flatArt.Height; measures["floor.label.w"] = flatArt.Width; measures["floor.label.bh"] = flatArt.BoxHeight;
            measures["floor.label.cx"] = flatArt.CenterX; measures["floor.label.cy"] = flatArt.CenterY; measures["floor.engrave.d"] = model.EngraveDepth;
            if (flatArt.All.Length > 0) { var b = NameplatePlanarGeometry.Bounds(flatArt.All); measures["floor.label.minX"] = b.Left; measures["floor.label.maxX"] = b.Right; measures["floor.label.minY"] = b.Bottom; measures["floor.label.maxY"] = b.Top; }
        }
        if (front is { } frontArt && model.Front is { } frontArea) {
            measures["front.label.h"] = frontArt.Height; measures["front.label.w"] = frontArt.Width; measures["front.label.bh"] = frontArt.BoxHeight;
            // In the front plane, CenterX and CenterY are recorded under the keys cu and cs.
            measures["front.label.cu"] = frontArt.CenterX; measures["front.label.cs"] = frontArt.CenterY;
            measures["front.relief"] = model.FrontRelief; measures["front.top"] = frontTop; measures["front.half"] = frontArea.Half;
            if (frontArt.All.Length > 0) { var b = NameplatePlanarGeometry.Bounds(frontArt.All); measures["front.label.minU"] = b.Left; measures["front.label.maxU"] = b.Right; measures["front.label.minS"] = b.Bottom; measures["front.label.maxS"] = b.Top; }
        }
        return measures;
    }
}

/// <summary>
/// Carries the parameter or slot the failure belongs to, a stable code, and an optional correction
/// alongside the message.
/// </summary>
public sealed class DeskTrayGenerationException(string field, string code, string message, string? correction = null) : InvalidOperationException(message)
{
    public string Field { get; } = field;
    public string Code { get; } = code;
    public string? Correction { get; } = correction;
}

public sealed record DeskTrayArt(Vector2[][] Text, Vector2[][] Pattern, double Height, double Width, double BoxHeight, double CenterX, double CenterY)
{
    /// <summary>
    /// Concatenates the text outlines, then the pattern outlines, into a new array on every access.
    /// </summary>
    public Vector2[][] All => [.. Text, .. Pattern];
}
