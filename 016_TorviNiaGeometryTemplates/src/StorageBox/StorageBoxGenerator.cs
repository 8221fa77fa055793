/*
 * Turns storage-box parameters into one checked, printable body mesh wrapped in a template
 * instance. Generate resolves the parameters and requires the supplied text outlines and pattern
 * assets to match what those parameters now ask for. It then passes the evaluated model,
 * compartment cells and optional front label to Build. Build unions the shell, an optional rim and
 * the raised label, then subtracts every cutter through the shared Boolean kernel. The mesh must
 * pass closure, single-body, volume and envelope checks before Measures collects the reported
 * dimensions; any rejection throws StorageBoxGenerationException.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Exporting;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using System.Numerics;

namespace TorviNia.Geometry.Templates.StorageBox;

public sealed class StorageBoxGenerator
{
    /// <summary>
    /// Every union and subtraction in Build goes through this kernel.
    /// </summary>
    private readonly DeskPlateBooleanKernel _kernel;
    public StorageBoxGenerator(DeskPlateBooleanKernel kernel) { _kernel = kernel; }
    /// <summary>
    /// Overlap so that joined pieces interpenetrate rather than touch: label pieces start 0.02
    /// inside the front wall, and the rim's opening sits 0.02 inside the wall outline.
    /// </summary>
    public const double Embed = 0.02;
    /// <summary>
    /// Frame on the front wall plane y = y0. Shapes placed with it use their second coordinate as
    /// height (the notch is centred on a Z value), and positive depth leaves the wall toward −Y.
    /// </summary>
    public static CadRigidPose FrontPose(double y0)
        => new(new CadVector3(0, y0, 0), new CadVector3(1, 0, 0), new CadVector3(0, 0, 1), new CadVector3(0, -1, 0));

    /// <summary>
    /// Throws StorageBoxGenerationException for any rejected input or geometry; a returned instance
    /// has passed every check and its own Validate.
    /// </summary>
    public CadPartSetTemplateInstance Generate(StorageBoxGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var values = request.Parameters;
        var resolution = StorageBoxParameterResolver.Resolve(values, null);
        if (!resolution.IsValid)
        {
            // Only the first issue is reported, with the correction action stored for that
            // parameter, or null when there is none.
            var issue = resolution.Issues[0];
            throw new StorageBoxGenerationException(issue.ParameterId, issue.Code, issue.Message,
                resolution.CorrectionActions.GetValueOrDefault(issue.ParameterId));
        }
        token.ThrowIfCancellationRequested();

        var model = StorageBoxParameterResolver.Evaluate(values);
        var slots = StorageBoxParameterResolver.RequiredTextSlots(values);
        // Outlines must carry the text the parameters resolve to now, so outlines made for an
        // older text are rejected as missing; a repeated slot makes ToDictionary throw.
        var texts = slots.ToDictionary(static slot => slot, slot =>
        {
            if (!request.Texts.TryGetValue(slot, out var text) ||
                text.Text != StorageBoxParameterResolver.T(values, slot))
                throw new StorageBoxGenerationException("font", "W-FONT-MISSING",
                    "缺少文字轮廓，请选择本机可用字体。");
            return text;
        }, StringComparer.Ordinal);
        // A pattern supplied for the right id but with a different asset is rejected, and the
        // pattern id becomes the failing field.
        var patterns = StorageBoxParameterResolver.RequiredPatterns(values)
            .ToDictionary(p => p.Item1, p =>
            {
                if (!request.Patterns.TryGetValue(p.Item1, out var pattern) ||
                    pattern.AssetId != p.Item2)
                    throw new StorageBoxGenerationException(p.Item1, "W-PATTERN-MISSING",
                        "图案素材缺失，请重新选择图案。");
                return pattern;
            }, StringComparer.Ordinal);
        // A null label later means no raised art, no accent faces and no label measures.
        var label = model.Label
            ? StorageBoxGeometry.LayoutLabel(values, model, texts, patterns, token)
            : null;
        var cells = StorageBoxGeometry.Cells(model);
        token.ThrowIfCancellationRequested();
        var mesh = Build(model, cells, label, token);
        // The validator's InvalidDataException becomes the same B-BODY-FAIL rejection as a mesh
        // that isn't watertight, has more than one component, or has non-positive volume.
        var report = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        var meshValid = true;
        try { StlMeshValidator.Validate(mesh); }
        catch (InvalidDataException) { meshValid = false; }
        if (!meshValid || !report.IsWatertight || report.ConnectedComponentCount != 1 || report.SignedVolume <= 0)
            throw new StorageBoxGenerationException("layout", "B-BODY-FAIL",
                "盒体融合结果未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整隔板、口沿或前壁内容后重试。");
        var (min, max) = DeskPlateGeometryKit.Bounds(mesh);
        var (ex0, ex1) = model.EnvelopeXRange;
        var (ey0, ey1) = model.EnvelopeYRange;
        // Every side must match the envelope within 0.005, with the floor at Z = 0; for an X range
        // of −51.5 to 51.5, minX −51.504 passes and −51.51 fails.
        const double tol = 0.005;
        if (Math.Abs(min.X - ex0) > tol || Math.Abs(max.X - ex1) > tol ||
            Math.Abs(min.Y - ey0) > tol || Math.Abs(max.Y - ey1) > tol ||
            Math.Abs(min.Z) > tol || Math.Abs(max.Z - model.Body.EnvelopeZ) > tol)
            throw new StorageBoxGenerationException("layout", "B-ENVELOPE",
                "实际网格外形与完整外形计算不一致，本次未更新；请调整口沿或前壁内容后重试。");
        var measures = Measures(model, label, cells);
        measures["mesh.minX"] = min.X; measures["mesh.maxX"] = max.X;
        measures["mesh.minY"] = min.Y; measures["mesh.maxY"] = max.Y;
        measures["mesh.minZ"] = min.Z; measures["mesh.maxZ"] = max.Z;
        measures["body.volume"] = report.SignedVolume;
        // At most eight distinct notes; the rim note is added after the cap, so up to nine
        // messages.
        var messages = model.Notes.Select(n => n.Message).Distinct().Take(8).ToList();
        if (model.Rim) messages.Add(
            $"外侧加强口沿向外悬出 {StorageBoxParameterResolver.F(model.Body.RimE)} mm：底面朝下打印时口沿下表面为小悬垂，是否需要支撑以切片检查为准。");
        // The accent sits where Build places the label: raised on the front wall, with the same
        // relief height.
        TemplateAccentFace[] accents = label == null ? Array.Empty<TemplateAccentFace>() :
            [TemplateAccentFace.RaisedOnly(FrontPose(-model.D / 2), label.All, model.Body.Relief)];
        // Accent planes are left null whenever there is a rim; triangles and engraved flags are
        // always filled.
        var part = new CadPartSetTemplateOutput("body", request.ItemId, request.Name, mesh,
            CadRigidPose.Identity, CadTemplateInstance.Hash(mesh))
        {
            PrintPose = "open-up",
            AccentTriangles = TemplateAccentTriangles.Encode(TemplateAccentTagger.Tag(mesh, accents, token)),
            AccentPlanes = model.Rim ? null : TemplateAccentTagger.Planes(accents),
            AccentEngraved = TemplateAccentTagger.Engraved(accents)
        };
        var resolvedValues = values.ToDictionary(static p => p.Key, static p => p.Value, StringComparer.Ordinal);
        var qrCodes = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        // The fingerprint covers the template id, resolved values, texts, patterns, the empty QR
        // map, the part's role and item id, and the origin.
        var instance = new CadPartSetTemplateInstance(
            request.InstanceId, "containers.storage-box", 1, 1, 1, resolvedValues,
            texts, patterns, qrCodes, [part], request.Origin, measures, messages, request.Name,
            CadPartSetTemplateInstance.ComputeInputFingerprint("containers.storage-box",
                resolvedValues, texts, patterns, qrCodes, [(part.Role, part.ItemId)],
                request.Origin, 1))
        { ResultVersion = request.ResultVersion };
        instance.Validate();
        return instance;
    }

    /// <summary>
    /// Solids first, removal last: shell, rim and label are unioned, then all cutters are
    /// subtracted in one call.
    /// </summary>
    private CadMeshData Build(StorageBoxModel model, IReadOnlyList<(StorageBoxRegion Region, Vector2[][] Shape)> cells,
        StorageBoxLabelArt? label, CancellationToken token)
    {
        var W = model.W; var D = model.D; var Hb = model.Hb; var Hf = model.Hf; var Tb = model.Tb;
        var rimE = model.Body.RimE;
        // Cutters reach 2 past the rim's outer edge; with W = 100 and a rim of 1.5, partX = 50 +
        // 1.5 + 2 = 53.5.
        var cutterOverhang = 2d;
        // Notch and hole cutters reach 1 beyond whichever protrudes further, the rim or the raised
        // label.
        var relief = Math.Max(rimE, model.Body.Relief) + 1.0;
        var partX = W / 2 + rimE + cutterOverhang;
        var partY = D / 2 + rimE + cutterOverhang;
        // With a rim or a low front, the shell is built 0.5 above Hb and a top cutter trims it
        // back; without either, no top cutter is added.
        var parts = new List<CadMeshData>
        {
            DeskPlateGeometryKit.Prism(StorageBoxGeometry.Outer(model), 0, Hb + (model.Rim || model.LowFront ? 0.5 : 0), token),
        };
        if (model.Rim)
        {
            // The opening is 0.04 smaller than the box in each direction, with its corner radius
            // reduced by Embed, so the ring overlaps the wall by 0.02 per side.
            var shape = NameplatePlanarGeometry.Difference(StorageBoxGeometry.RimOuter(model),
                NameplatePlanarGeometry.Shape("rounded-rectangle", W - 0.04, D - 0.04, Math.Max(0, model.R - Embed), 3));
            // With a low front, the rim reaches 1 below its lowest sloped position, Hf − RimH at
            // the front, so the slope cut has material to remove.
            var bottom = model.LowFront ? Hf - model.RimH - 1.0 : Hb - model.RimH;
            var rim = DeskPlateGeometryKit.Prism(shape, bottom, Hb + 0.7, token);
            if (model.LowFront)
            {
                // Profile in (Y, Z), swept along X. It removes everything below the line from Hf −
                // RimH at y = −D/2 to Hb − RimH at y = D/2, so the rim's underside follows the
                // sloping top.
                Vector2[] slope =
                [
                    new Vector2((float)-partY, -1f), new Vector2((float)partY, -1f),
                    new Vector2((float)partY, (float)(Hb - model.RimH)), new Vector2((float)(D / 2), (float)(Hb - model.RimH)),
                    new Vector2((float)(-D / 2), (float)(Hf - model.RimH)), new Vector2((float)-partY, (float)(Hf - model.RimH)),
                ];
                rim = _kernel.Subtract(rim, [DeskPlateGeometryKit.ProfileAlongX([slope], -partX, partX, token)], token);
            }
            parts.Add(rim);
        }
        if (label != null)
            parts.AddRange(_kernel.Raised([("lbText", label.Text), ("lbPat", label.Pattern)],
                    -Embed, model.Body.Relief,
                    static (field, _) => new StorageBoxGenerationException(field, "B-SECTION-OPEN",
                        "文字或图案截面挤出后不闭合，本次未更新，保持上次有效结果；可更换字体、调整字高或图案后重试。"),
                    token)
                .Select(part => DeskPlateGeometryKit.Transform(part, FrontPose(-D / 2))));
        var body = parts.Count == 1 ? parts[0] : _kernel.Union(parts, token);
        token.ThrowIfCancellationRequested();
        var cutters = new List<CadMeshData>();
        // Each compartment is hollowed from Tb up to Hb + 1, above the rim prism's top at Hb +
        // 0.7, leaving a floor Tb thick.
        foreach (var (_, shape) in cells)
            cutters.Add(DeskPlateGeometryKit.Prism(shape, Tb, Hb + 1, token));
        // The low-front trim removes everything above the line from Hf at the front to Hb at the
        // back; otherwise a rim gets a flat cut at Hb.
        if (model.LowFront)
            cutters.Add(DeskPlateGeometryKit.ProfileAlongX([[
                new Vector2((float)-partY, (float)Hf), new Vector2((float)(-D / 2), (float)Hf),
                new Vector2((float)(D / 2), (float)Hb), new Vector2((float)partY, (float)Hb),
                new Vector2((float)partY, (float)(Hb + 3)), new Vector2((float)-partY, (float)(Hb + 3))
            ]], -partX, partX, token));
        else if (model.Rim)
            cutters.Add(DeskPlateGeometryKit.Box(-partX, -partY, Hb, partX, partY, Hb + 3, token));
        if (model.Notch)
        {
            // NotchW 8 gives radius 2; NotchW 20 gives the cap of 3.
            var r = Math.Min(3, model.NotchW / 4.0);
            var top = Hb + 3;
            var bottom = Hf - model.NotchD;
            // The notch spans Hf − NotchD up to Hb + 3, clearing the top. With Hf = 60, NotchD =
            // 20 and Hb = 80, a rectangle 43 high centred at 61.5 covers 40 to 83.
            var cutter = NameplatePlanarGeometry.Transform(
                NameplatePlanarGeometry.Shape("rounded-rectangle", model.NotchW, top - bottom, r, 3),
                1, 0, 0, (top + bottom) / 2);
            // The depth from −(Tw + 0.05) to relief crosses the whole wall with 0.05 to spare and
            // passes out beyond the rim and label.
            cutters.Add(DeskPlateGeometryKit.Transform(
                DeskPlateGeometryKit.Prism(cutter, -(model.Tw + 0.05), relief, token), FrontPose(-D / 2)));
        }
        if (model.Hole)
        {
            // Hole of diameter HoleD centred at (HoleX, HoleZ) on the front wall, cut with the
            // notch's depth range.
            Vector2[][] circle = [NameplatePlanarGeometry.Ellipse(model.HoleD / 2, model.HoleD / 2, model.HoleX, model.HoleZ)];
            cutters.Add(DeskPlateGeometryKit.Transform(DeskPlateGeometryKit.Prism(circle, -(model.Tw + 0.05), relief, token), FrontPose(-D / 2)));
        }
        return _kernel.Subtract(body, cutters, token);
    }

    /// <summary>
    /// env.x/env.y and envelope.x/envelope.y hold the same values under both names; rim.h is 0
    /// without a rim.
    /// </summary>
    private static Dictionary<string, double> Measures(StorageBoxModel model, StorageBoxLabelArt? label,
        IReadOnlyList<(StorageBoxRegion Region, Vector2[][] Shape)> cells)
    {
        var measures = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["body.w"] = model.W, ["body.d"] = model.D, ["body.hb"] = model.Hb, ["body.hf"] = model.Hf,
            ["inner.w"] = model.Wi, ["inner.d"] = model.Di, ["inner.h"] = model.Hi,
            ["inner.hfront"] = model.FrontUsableHeight, ["inner.hback"] = model.BackUsableHeight,
            ["wall.t"] = model.Tw, ["bottom.t"] = model.Tb, ["divider.t"] = model.Td,
            ["corner.r"] = model.R, ["corner.ri"] = model.Ri,
            ["env.x"] = model.Body.EnvelopeX, ["env.y"] = model.Body.EnvelopeY, ["env.z"] = model.Body.EnvelopeZ,
            ["envelope.x"] = model.Body.EnvelopeX, ["envelope.y"] = model.Body.EnvelopeY,
            ["env.front"] = model.Body.Yf, ["env.back"] = model.Body.Yb, ["env.side"] = model.Body.Xp,
            ["cells"] = model.Layout.Regions.Count, ["dividers"] = model.Layout.Dividers.Count,
            ["slope"] = model.Slope, ["rim.e"] = model.Body.RimE,
            ["rim.h"] = model.Rim ? model.RimH : 0, ["relief"] = model.Body.Relief
        };
        // Only the first 36 cells are listed. Position is the centre of the shape's bounding box,
        // while width and depth come from the region.
        for (var i = 0; i < cells.Count && i < 36; i++)
        {
            var region = cells[i].Region;
            var box = NameplatePlanarGeometry.Bounds(cells[i].Shape);
            measures[$"cell{i}.w"] = region.Width;
            measures[$"cell{i}.d"] = region.Depth;
            measures[$"cell{i}.x"] = (box.Left + box.Right) / 2;
            measures[$"cell{i}.y"] = (box.Bottom + box.Top) / 2;
        }
        if (model.Notch)
        {
            measures["notch.w"] = model.NotchW; measures["notch.d"] = model.NotchD;
            measures["notch.bottom"] = model.Hf - model.NotchD;
        }
        if (model.Hole)
        {
            measures["hole.d"] = model.HoleD; measures["hole.x"] = model.HoleX; measures["hole.z"] = model.HoleZ;
            measures["hole.depth"] = model.Tw;
        }
        if (label != null)
        {
            measures["label.h"] = label.Height;
            measures["label.u0"] = label.U0; measures["label.u1"] = label.U1;
            measures["label.v0"] = label.V0; measures["label.v1"] = label.V1;
            // Label bounds are added only when the label has shapes.
            if (label.All.Length > 0)
            {
                var box = NameplatePlanarGeometry.Bounds(label.All);
                measures["label.minU"] = box.Left; measures["label.maxU"] = box.Right;
                measures["label.minV"] = box.Bottom; measures["label.maxV"] = box.Top;
            }
        }
        // Reads the first three entries of Remaining, as X, Y and Z.
        if (model.Basis == "space")
        {
            var s = model.Space;
            measures["space.remX"] = s.Remaining[0];
            measures["space.remY"] = s.Remaining[1];
            measures["space.remZ"] = s.Remaining[2];
        }
        return measures;
    }
}

/// <summary>
/// Field names the parameter or area at fault, such as "font", "layout" or a pattern id. Code is a
/// short code like "B-ENVELOPE", and Correction is null when none was supplied.
/// </summary>
public sealed class StorageBoxGenerationException(string field, string code, string message, string? correction = null)
    : InvalidOperationException(message)
{
    public string Field { get; } = field;
    public string Code { get; } = code;
    public string? Correction { get; } = correction;
}
