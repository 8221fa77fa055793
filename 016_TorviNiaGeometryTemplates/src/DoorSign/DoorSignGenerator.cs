/*
 * Builds one watertight door-sign mesh from template parameters, caller-supplied text outlines and
 * pattern regions. Generate validates the parameters and checks that every required text slot and
 * pattern is present. It then lays out each content face and places the plate between a back and a
 * front z level. Raised features are unioned through the boolean kernel and engraved text is
 * subtracted. The merged mesh must pass a validator and a read-only repair analysis before
 * measures, diagnostics and accent tags are packaged into a template instance. CheckLayout runs
 * only the structure and face-layout steps, returning measures without building a mesh.
 */
using System.Numerics;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using static TorviNia.Geometry.Templates.DeskPlate.DeskPlateGeometryKit;
using Kernel = TorviNia.Geometry.Templates.DeskPlate.DeskPlateBooleanKernel;

namespace TorviNia.Geometry.Templates.DoorSign;

/// <summary>
/// The kernel passed in here performs every extrusion, union and subtraction that Generate does.
/// </summary>
public sealed class DoorSignGenerator(Kernel kernel)
{
    private readonly Kernel kwj = kernel;

    public CadPartSetTemplateInstance Generate(DoorSignGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var values = request.Parameters;
        var resolution = DoorSignParameterResolver.Resolve(values, "front");
        // Only the first reported issue is thrown, together with any correction action stored for
        // that same parameter id.
        if (!resolution.IsValid)
        {
            var first = resolution.Issues[0];
            throw new DoorSignGenerationException(
                first.ParameterId,
                first.Code,
                first.Message,
                resolution.CorrectionActions.GetValueOrDefault(first.ParameterId));
        }
        token.ThrowIfCancellationRequested();

        var structure = DoorSignGeometry.Build(values, true);

        // 派生文字轮廓按内容面（单/双面）
        var texts = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        var missing = new List<DoorSignGenerationException>();
        foreach (var key in DoorSignParameterResolver.RequiredTextSlots(values))
        {
            // Subtitle slots report a missing outline against fontSub, and all other slots against
            // fontMain.
            var font = CadPartSetTemplateInstance.IsSubtitle(key) ? "fontSub" : "fontMain";
            if (request.Texts.TryGetValue(key, out var outline))
            {
                texts[key] = outline;
                continue;
            }

            // Several slots that share a font produce only one missing-font error for that font
            // field.
            if (missing.All(m => m.Field != font))
            {
                missing.Add(new DoorSignGenerationException(
                    font, "W-FONT-MISSING", "缺少文字轮廓，请选择本机可用字体。", null));
            }
        }

        var patterns = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        foreach (var (field, asset) in DoorSignParameterResolver.RequiredPatterns(values))
        {
            // A supplied pattern counts only if its asset id equals the asset that the resolver
            // requires, so a pattern for a different asset is reported as missing.
            if (request.Patterns.TryGetValue(field, out var pattern) && pattern.AssetId == asset)
            {
                patterns[field] = pattern;
                continue;
            }

            missing.Add(new DoorSignGenerationException(
                field, "W-PATTERN-MISSING", "图案素材缺失，请重新选择图案。", null));
        }

        // Missing text and missing patterns are combined, so a single throw lists every absent
        // input.
        if (missing.Count > 0)
        {
            throw DoorSignGenerationException.Combine(missing);
        }

        // 每个内容面布局/厚度检查
        var arts = new Dictionary<string, DoorSignFaceArt>(StringComparer.Ordinal);
        var errors = new List<DoorSignGenerationException>();
        foreach (var face in DoorSignParameterResolver.ContentFaces(values))
        {
            // Layout errors are collected per face instead of stopping at the first one, so both
            // faces' problems are reported together.
            try
            {
                arts[face] = DoorSignFaceLayout.Layout(values, face, structure, texts, patterns, token, true);
            }
            catch (DoorSignGenerationException exception)
            {
                errors.Add(exception);
            }
        }

        if (errors.Count > 0)
        {
            throw DoorSignGenerationException.Combine(errors);
        }

        token.ThrowIfCancellationRequested();
        // Starts from the structure measures; face measures with the same key overwrite them, and
        // a later face overwrites an earlier one.
        var measures = structure.Measures.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        foreach (var art in arts.Values)
        {
            foreach (var pair in art.Measures)
            {
                measures[pair.Key] = pair.Value;
            }
        }

        var diagnostics = new List<string>();
        var t = DoorSignParameterResolver.N(values, "thickness");
        var border = DoorSignParameterResolver.E(values, "border");
        var borderHeight = border == "none" ? 0d : DoorSignParameterResolver.N(values, "borderHeight");
        // Decoration height is used only when the structure actually produced decoration rings.
        var decoHeight = structure.DecoRelief.Length > 0 ? DoorSignParameterResolver.N(values, "decoRelief") : 0d;

        // Example: content relief 0.8, border height 1.0 and no decoration give 1.0. A face that
        // was not laid out gives 0.
        double Relief(string face)
        {
            if (!arts.TryGetValue(face, out var art))
            {
                return 0d;
            }

            return Math.Max(art.Content.MaxRelief, Math.Max(borderHeight, decoHeight));
        }

        var reliefFront = Relief("front");
        var reliefBack = Relief("back");
        // The back surface is raised by the back relief so that features hanging below it start at
        // z = 0. For example, back relief 1.0 and t = 3 give zb = 1 and zf = 4.
        var zb = reliefBack;
        var zf = zb + t;

        // 残厚 = t − 前凹深 − 后凹深，仅同投影区相交时才检查
        ResidualCheck(values, arts, t, measures);

        var operands = new List<CadMeshData> { Prism(structure.Solid, zb, zf, token) };
        var cuts = new List<CadMeshData>();
        foreach (var (face, art) in arts)
        {
            var isBack = face == "back";
            if (art.Content.TextOn && art.Text.Length > 0)
            {
                // Each cutter runs 0.02 past the plate surface so it does not share a plane with
                // that face. A back cutter reaches only depth above zb, and a front cutter reaches
                // only depth below zf.
                if (art.Content.Engrave)
                {
                    // 反向形状：背面只切开背面一侧，正面永不开口
                    cuts.AddRange(isBack
                        ? kwj.Raised([(art.Content.TitleField, art.Text)],
                            zb - 0.02d, zb + art.Content.Depth, SectionOpen, token)
                        : kwj.Raised([(art.Content.TitleField, art.Text)],
                            zf - art.Content.Depth, zf + 0.02d, SectionOpen, token));
                }
                else
                {
                    AddRaised(art.Content.TitleField, art.Text, art.Content.Raise, isBack);
                }
            }

            AddRaised(art.Content.PatternField, art.Pattern, art.Content.PatternRaise, isBack);
            // Border bands and decoration are added once for every laid-out face, so a two-sided
            // sign carries them on both sides.
            AddRaised("borderWidth", structure.BorderBands, borderHeight, isBack);
            AddRaised("decoRelief", structure.DecoRelief, decoHeight, isBack);

            // The rounded border bead is likewise added per face, and it is unioned with the plate
            // as extra operands.
            if (structure.RoundBorderLine is { } line)
            {
                operands.AddRange(RoundBead(line,
                    DoorSignParameterResolver.N(values, "borderWidth"),
                    borderHeight, isBack, zb, zf, token));
            }
        }

        // Raised regions overlap the plate by 0.02. Back features extend downward from zb, and
        // front features extend upward from zf. Empty rings or a non-positive height add nothing.
        void AddRaised(string field, Vector2[][] rings, double height, bool isBack)
        {
            if (rings.Length == 0 || height <= 0d)
            {
                return;
            }

            operands.AddRange(isBack
                ? kwj.Raised([(field, rings)], zb - height, zb + 0.02d, SectionOpen, token)
                : kwj.Raised([(field, rings)], zf - 0.02d, zf + height, SectionOpen, token));
        }

        // A lone prism skips the union call.
        var merged = operands.Count == 1
            ? operands[0]
            : kwj.Union(operands, token);
        if (cuts.Count > 0)
        {
            // Subtraction runs after the union, so engraved text also cuts through any raised
            // border or decoration that overlaps it.
            merged = kwj.Subtract(merged, cuts, token);
        }

        token.ThrowIfCancellationRequested();
        // The validator's InvalidDataException is turned into a flag so that both checks feed one
        // combined failure test below.
        var report = StlMeshAdvancedRepair.AnalyzeReadOnly(merged, cancellationToken: token);
        var analyzer = true;
        try
        {
            StlMeshValidator.Validate(merged);
        }
        catch (InvalidDataException)
        {
            analyzer = false;
        }

        // The mesh is rejected unless it is valid, watertight, a single connected piece and has
        // positive signed volume.
        if (!analyzer || !report.IsWatertight || report.ConnectedComponentCount != 1 || report.SignedVolume <= 0d)
        {
            throw new DoorSignGenerationException(
                "border", "B-LABEL-FAIL",
                "门牌融合结果未通过网格闭合检查，本次未更新，保持上次有效结果。可调整边框、文字或装饰后重试。", null);
        }

        var (min, max) = Bounds(merged);
        measures["z.back"] = zb;
        measures["z.front"] = zf;
        measures["relief.front"] = reliefFront;
        measures["relief.back"] = reliefBack;
        measures["env.minZ"] = min.Z;
        measures["env.maxZ"] = max.Z;
        // env.t is the full height of the mesh, which is the plate thickness plus both reliefs.
        measures["env.t"] = max.Z - min.Z;
        measures["label.x"] = max.X - min.X;
        measures["label.y"] = max.Y - min.Y;
        measures["label.z"] = max.Z - min.Z;
        measures["envelope.x"] = max.X - min.X;
        measures["envelope.y"] = max.Y - min.Y;
        measures["envelope.z"] = max.Z - min.Z;
        measures["label.volume"] = report.SignedVolume;

        // Because borderHeight applies to both faces, any border alone is enough to trigger this
        // warning on a two-sided sign.
        if (arts.Count == 2 && arts.Values.All(a => a.Content.MaxRelief > 0d || borderHeight > 0d))
        {
            diagnostics.Add("两面都有凸起：打印时一面需要支撑，或把一面改为凹字；不承诺免支撑。");
        }

        if (DoorSignParameterResolver.E(values, "mount") == "screw" && reliefBack > 0d)
        {
            diagnostics.Add("螺钉安装且背面有凸起：背面凸起会影响贴墙接触，安装接触区需另行确认。");
        }

        // Builds one accent plane per face, with its origin at that face's surface and a direction
        // of -1 for the back and 1 for the front. The plane lists raised bands separately from
        // engraved text and its depth.
        var planes = arts.Select(pair =>
        {
            var face = pair.Key;
            var art = pair.Value;
            var bands = new List<Vector2[]>();
            if (art.Content.TextOn && !art.Content.Engrave)
            {
                bands.AddRange(art.Text);
            }

            bands.AddRange(art.Pattern);
            if (borderHeight > 0d)
            {
                bands.AddRange(structure.BorderBands);
            }

            if (decoHeight > 0d)
            {
                bands.AddRange(structure.DecoRelief);
            }

            // The bead's footprint is approximated by widening its centre line by the border
            // width.
            if (structure.RoundBorderLine is { } line && borderHeight > 0d)
            {
                bands.AddRange(TemplateAccentTagger.Band([line], DoorSignParameterResolver.N(values, "borderWidth")));
            }

            var engraved = art.Content.TextOn && art.Content.Engrave && art.Text.Length > 0;
            return new TemplateAccentFace(
                CadRigidPose.Identity with { Origin = new(0d, 0d, face == "back" ? zb : zf) },
                face == "back" ? -1 : 1,
                [.. bands],
                Relief(face),
                engraved ? art.Text : [],
                engraved ? art.Content.Depth : 0d);
        }).ToArray();
        // The tagger assigns mesh triangles to the planes, returning raised and engraved sets that
        // are encoded separately.
        var tags = TemplateAccentTagger.TagParts(merged, planes, token);
        var output = new CadPartSetTemplateOutput(
            "label",
            request.ItemId,
            request.Name,
            merged,
            CadRigidPose.Identity,
            CadTemplateInstance.Hash(merged))
        {
            PrintPose = "flat-panel",
            AccentTriangles = TemplateAccentTriangles.Encode(tags.Raised),
            AccentPlanes = TemplateAccentTagger.Planes(planes),
            AccentEngraved = TemplateAccentTagger.Engraved(planes),
            AccentEngravedTriangles = TemplateAccentTriangles.EncodeSubset(tags.Engraved),
        };

        // The same parameter copy, texts, patterns and empty QR map feed both the instance and its
        // input fingerprint, so the fingerprint matches what is stored.
        var fps = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var qrSnapshots = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        var instance = new CadPartSetTemplateInstance(
            request.InstanceId,
            "text-signage.door-sign",
            1,
            1,
            1,
            fps,
            texts,
            patterns,
            qrSnapshots,
            [output],
            request.Origin,
            measures,
            diagnostics,
            request.Name,
            CadPartSetTemplateInstance.ComputeInputFingerprint(
                "text-signage.door-sign",
                fps,
                texts,
                patterns,
                qrSnapshots,
                [(output.Role, output.ItemId)],
                request.Origin,
                1))
        {
            ResultVersion = request.ResultVersion,
        };
        // The finished instance is validated before it is returned.
        instance.Validate();
        return instance;
    }

    /// <summary>
    /// No parameter resolution or input-completeness check happens here, and the first face layout
    /// that throws ends the call instead of being combined with other errors.
    /// </summary>
    public static IReadOnlyDictionary<string, double> CheckLayout(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns,
        CancellationToken token = default)
    {
        var structure = DoorSignGeometry.Build(values, true);
        var measures = structure.Measures.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        foreach (var face in DoorSignParameterResolver.ContentFaces(values))
        {
            var art = DoorSignFaceLayout.Layout(values, face, structure, texts, patterns, token, true);
            foreach (var pair in art.Measures)
            {
                measures[pair.Key] = pair.Value;
            }
        }
        return measures;
    }

    /// <summary>
    /// Runs only when both faces exist, both engrave text, and their text outlines overlap in plan,
    /// since only then do the two cuts remove material from the same column.
    /// </summary>
    private static void ResidualCheck(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        Dictionary<string, DoorSignFaceArt> arts,
        double t,
        Dictionary<string, double> measures)
    {
        if (!arts.TryGetValue("front", out var front) || !arts.TryGetValue("back", out var back))
        {
            return;
        }

        if (!front.Content.Engrave || !back.Content.Engrave
            || !front.Content.TextOn || !back.Content.TextOn)
        {
            return;
        }

        if (!NameplatePlanarGeometry.Intersects(front.Text, back.Text))
        {
            return;
        }

        // Example: t = 4 with both depths at 1.5 gives a residual of 1.0, which is below the 1.2
        // limit. The suggested back depth is floor((4 − 1.2 − 1.5) × 10) / 10 = 1.3, restoring a
        // residual of exactly 1.2.
        var residual = t - front.Content.Depth - back.Content.Depth;
        measures["residual.shared"] = residual;
        // The 1e-9 tolerance lets a residual that is exactly 1.2 pass despite rounding.
        if (residual < 1.2d - 1e-9d)
        {
            var depthCandidate = Math.Floor(((t - 1.2d) - front.Content.Depth) * 10d) / 10d;
            throw new DoorSignGenerationException(
                back.Content.Prefix + "Depth",
                "C-RESIDUAL",
                $"两面凹字在同一投影区重叠：共残厚 t − 前凹深 − 后凹深 = {DoorSignParameterResolver.F(residual)} mm，"
                + $"低于 {DoorSignParameterResolver.F(1.2d)} mm（设计检查候选）。请减小凹深、改一面为凸字或增厚。",
                depthCandidate >= 0.3d ? "set:" + back.Content.Prefix + "Depth="
                    + DoorSignParameterResolver.Invariant(depthCandidate) : null);
        }
    }

    /// <summary>
    /// Handed to the kernel, which uses it to turn an extrusion's InvalidDataException into a
    /// user-facing error for the given field. The original error is not included in the message.
    /// </summary>
    private static DoorSignGenerationException SectionOpen(string field, InvalidDataException error)
    {
        return new DoorSignGenerationException(
            field, "B-SECTION-OPEN",
            "文字或图案截面挤出后不闭合，本次未更新，保持上次有效结果；可更换字体、调整字高或图案后重试。", null);
    }

    /// <summary>
    /// First tries a rounded border at a -0.005 offset. If that fails, it falls back to a stepped
    /// bead, and an empty stepped result becomes a border-width error. Back beads are mirrored
    /// before being moved to zb so they point away from the plate.
    /// </summary>
    private static CadMeshData[] RoundBead(Vector2[] line, double width, double height, bool back,
        double zb, double zf, CancellationToken token)
    {
        IReadOnlyList<CadMeshData> beads;
        try
        {
            beads = [NameplateGenerator.RoundedBorder([line], width, height, -0.005d, token)];
        }
        catch (Exception exception) when (exception is InvalidDataException or NameplateGenerationException)
        {
            try
            {
                beads = SteppedBead([line], width, height, 0d, token);
            }
            catch (InvalidDataException error)
            {
                throw SectionOpen("borderWidth", error);
            }

            if (beads.Count == 0)
            {
                throw new DoorSignGenerationException(
                    "borderWidth", "C-BORDER", "当前边框宽无法沿外形形成连续圆润环带，请减小边框宽。", null);
            }
        }

        return [.. beads.Select(mesh => back
            ? TemplateMeshOperations.Translate(MirrorZ(mesh), 0d, 0d, zb)
            : TemplateMeshOperations.Translate(mesh, 0d, 0d, zf))];
    }

    /// <summary>
    /// Negating Z reverses handedness, so the second and third index of each triangle are swapped
    /// to keep faces wound outward. Normals are negated in Z to match.
    /// </summary>
    private static CadMeshData MirrorZ(CadMeshData mesh)
    {
        var triangles = (int[])mesh.TriangleIndices.Clone();
        for (var index = 0; index < triangles.Length; index += 3)
        {
            (triangles[index + 1], triangles[index + 2]) = (triangles[index + 2], triangles[index + 1]);
        }

        return new CadMeshData(
            [.. mesh.Vertices.Select(v => v with
            {
                Position = new(v.Position.X, v.Position.Y, -v.Position.Z),
                Normal = new(v.Normal.X, v.Normal.Y, -v.Normal.Z),
            })],
            triangles);
    }
}
