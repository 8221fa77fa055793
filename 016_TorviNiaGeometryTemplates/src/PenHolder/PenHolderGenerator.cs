/*
 * Turns a pen holder's parameter values into a validated single-body part-set instance, or throws
 * PenHolderGenerationException with a field, a code, a message and, where one can be found, a
 * correction action. Generate runs a fixed chain of gates: rule validation, matching of text
 * outlines and patterns, label layout and label checks, rib gap, optional fit, mesh build, mesh
 * closure, and a bounds check against the computed envelope. Only after all of these pass does it
 * collect measures, messages and accent tagging. The labels and ribs computed early feed both
 * Build and Measures. The injected boolean kernel is the only state held between calls.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace TorviNia.Geometry.Templates.PenHolder;

public sealed class PenHolderGenerator(DeskPlateBooleanKernel kernel)
{
    /// <summary>
    /// Boolean kernel used only by Build for its unions, subtractions and raised artwork; the class
    /// holds no other state.
    /// </summary>
    private readonly DeskPlateBooleanKernel hcl = kernel;

    /// <summary>
    /// Allowed per-side difference between the actual mesh bounds and the computed envelope. For
    /// example, a mesh min X of 10.003 against an envelope X0 of 10.000 passes, while 10.006 throws
    /// B-PEN-ENVELOPE.
    /// </summary>
    public const double EnvelopeAgreement = 0.005;

    /// <summary>
    /// Every rejection throws instead of returning a partial instance, so the caller either
    /// receives a fully validated result or nothing. The token is checked between the expensive
    /// stages.
    /// </summary>
    public CadPartSetTemplateInstance Generate(
        PenHolderGenerationRequest request,
        CancellationToken token = default)
    {
        // The parameter dictionary is used unchanged by every later stage, including the copy
        // stored in the instance and its fingerprint.
        ArgumentNullException.ThrowIfNull(request);
        var values = request.Parameters;
        // Only the first reported issue is surfaced. Its correction action is looked up by that
        // issue's parameter id, and GetValueOrDefault yields null when there is none.
        var rules = PenHolderParameterResolver.Resolve(values);
        if (!rules.IsValid)
        {
            var first = rules.Issues[0];
            throw new PenHolderGenerationException(
                first.ParameterId,
                first.Code,
                first.Message,
                rules.CorrectionActions.GetValueOrDefault(first.ParameterId));
        }
        // 已通过公共规则的输入即使来自后续导入修正，也已在求值前断言有效。
        token.ThrowIfCancellationRequested();
        // Evaluate runs only after Resolve has reported the values valid.
        var model = PenHolderParameterResolver.Evaluate(values);
        // CLI 在生成前检查同一字段；这里保留领域层拒绝直接调用。
        var requiredText = PenHolderParameterResolver.RequiredTextSlots(values);
        // Each required text slot needs a supplied outline whose Text equals the slot's current
        // parameter text, so an outline left over from an earlier text is also rejected. The error
        // is keyed by the slot's FontId, and duplicate TextIds would make ToDictionary throw.
        var texts = requiredText.ToDictionary(
            slot => slot.TextId,
            slot => request.Texts.TryGetValue(slot.TextId, out var value)
                && value.Text == PenHolderParameterResolver.T(values, slot.TextId)
                ? value
                : throw new PenHolderGenerationException(
                    slot.FontId,
                    "W-FONT-MISSING",
                    "缺少文字轮廓，请选择本机可用字体。"),
            StringComparer.Ordinal);
        // Pattern slots are checked like text slots. A supplied region counts only if its AssetId
        // equals the slot's DisplayName.
        var requiredPatterns = PenHolderParameterResolver.RequiredPatterns(values);
        var patterns = requiredPatterns.ToDictionary(
            pattern => pattern.PatternId,
            pattern => request.Patterns.TryGetValue(pattern.PatternId, out var region)
                && region.AssetId == pattern.DisplayName
                ? region
                : throw new PenHolderGenerationException(
                    pattern.PatternId,
                    "W-PATTERN-MISSING",
                    "图案素材缺失，请重新选择图案。"),
            StringComparer.Ordinal);
        // One artwork is laid out per label area in the evaluated model, in the model's order.
        // That order decides which pair Overlap reports first.
        var labels = model.Labels.Select((area)
            => PenHolderGeometry.Layout(values, model, area, texts, patterns, token: token)).ToArray();
        // Label checks must finish before rib layout, because the rib layout receives each label's
        // Window.
        CheckLabels(values, model, labels, texts, patterns, token);

        token.ThrowIfCancellationRequested();
        // Ribs stay null when the model defines none. Every later step treats null as "no ribs".
        var ribs = model.Ribs is null ? null : PenHolderParameterResolver.LayoutRibs(
            values,
            model,
            [.. labels.Select(label => label.Window)]);
        // The 1e-9 slack lets a gap computed as 1.1999999999 pass. The suggested ribP is max(4,
        // ceil((ribW + 1.25) * 100 - 1e-6) / 100). For example, ribW 2 gives 3.25, so 4 is
        // suggested; ribW 3 gives 4.25, and the -1e-6 stops an exact hundredth from rounding up
        // through floating noise.
        if (ribs is not null && ribs.MinimumGap < 1.2 - 1e-9)
        {
            throw new PenHolderGenerationException(
                "ribP",
                "C-PEN-RIB-GAP",
                $"竖筋净距 {PenHolderParameterResolver.F(Math.Round(ribs.MinimumGap, 3))} mm < 最小 {
                    PenHolderParameterResolver.F(1.2)} mm。",
                $"set:ribP={PenHolderParameterResolver.Invariant(
                    Math.Max(4, Math.Ceiling((PenHolderParameterResolver.N(values, "ribW")
                    + 1.2 + 0.05) * 100 - 1e-6) / 100))}");
        }
        // The envelope is used twice: by the fit check here and by the bounds comparison after the
        // mesh is built.
        var envelope = PenHolderParameterResolver.Envelope(model, ribs);
        // 正式几何生成自身也不信任 CLI/UI 的先验调整。
        if (PenHolderParameterResolver.B(values, "fitOn"))
        {
            // FitIssues may report several issues. The ??= assignments keep only the first field,
            // code and message, and the fourth callback argument is ignored.
            string? fitField = null, fitCode = null, fitMessage = null;
            PenHolderParameterResolver.FitIssues(
                values,
                envelope,
                (field, code, message, _) =>
                {
                    fitField ??= field;
                    fitCode ??= code;
                    fitMessage ??= message;
                });
            // Whatever fit issue was found, the only correction offered is turning fitOn off.
            if (fitField is not null)
            {
                // 操作端已有最小调整路线时，退回到原先默认设备范围。
                throw new PenHolderGenerationException(
                    fitField,
                    fitCode!,
                    fitMessage!,
                    "set:fitOn=false");
            }
        }

        // Build is the only stage that touches the kernel, and it can also throw from raised
        // artwork whose sections do not close.
        var body = Build(model, labels, ribs, token);
        // The read-only analysis gives watertightness, component count and signed volume. A
        // validator failure is turned into a flag so that both kinds of failure lead to the same
        // B-PEN-BODY-FAIL error; exceptions of other types propagate.
        var analysis = StlMeshAdvancedRepair.AnalyzeReadOnly(body, cancellationToken: token);
        bool stlReady = true;
        try
        {
            StlMeshValidator.Validate(body);
        }
        catch (InvalidDataException)
        {
            stlReady = false;
        }
        // All four conditions must hold. For example, a rib that failed to fuse would show two
        // components and be rejected even if each piece is closed.
        if (!stlReady || !analysis.IsWatertight
            || analysis.ConnectedComponentCount != 1 || analysis.SignedVolume <= 0)
        {
            throw new PenHolderGenerationException(
                "struct",
                "B-PEN-BODY-FAIL",
                "笔筒融合结果未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整口沿、竖筋、隔板或标识后重试。");
        }
        // 独立面网格仍须落在整片管理的完整包络内。
        var (bodyMin, bodyMax) = DeskPlateGeometryKit.Bounds(body);
        // The mesh bottom is compared against zero rather than an envelope value, so the body must
        // stand on the Z = 0 plane to within the tolerance.
        if (Math.Abs(bodyMin.X - envelope.X0) > EnvelopeAgreement
            || Math.Abs(bodyMax.X - envelope.X1) > EnvelopeAgreement
            || Math.Abs(bodyMin.Y - envelope.Y0) > EnvelopeAgreement
            || Math.Abs(bodyMax.Y - envelope.Y1) > EnvelopeAgreement
            || Math.Abs(bodyMin.Z) > EnvelopeAgreement
            || Math.Abs(bodyMax.Z - envelope.Z1) > EnvelopeAgreement)
        {
            throw new PenHolderGenerationException("struct", "B-PEN-ENVELOPE",
                "实际网格外形与完整包络计算不一致，本次未更新；请调整口沿、竖筋或标识后重试。");
        }
        // The mesh.* and env.* entries come from the actual mesh, while the envelope.* entries
        // from Measures come from the computed envelope. Both sets are kept for comparison.
        var measures = Measures(model, labels, ribs, envelope);
        measures["mesh.minX"] = bodyMin.X;
        measures["mesh.maxX"] = bodyMax.X;
        measures["mesh.minY"] = bodyMin.Y;
        measures["mesh.maxY"] = bodyMax.Y;
        measures["mesh.minZ"] = bodyMin.Z;
        measures["mesh.maxZ"] = bodyMax.Z;
        measures["body.volume"] = analysis.SignedVolume;
        measures["env.x"] = bodyMax.X - bodyMin.X;
        measures["env.y"] = bodyMax.Y - bodyMin.Y;
        measures["env.z"] = bodyMax.Z - bodyMin.Z;

        // Notes with code N-PEN-DEF90 are dropped and duplicate texts are merged, with at most
        // eight kept. The rim note added below can raise the total to nine.
        var messages = (from note in model.Notes
                        where note.Code != "N-PEN-DEF90"
                        select note.Message).Distinct().Take(8).ToList();
        if (model.Rim is not null)
        {
            messages.Add($"圆润口沿外凸 {PenHolderParameterResolver.F(model.Rim.K)
                } mm、下沿 45° 收回筒壁：开口朝上打印时为小悬垂，是否需要支撑以切片检查为准。");
        }
        // Only labels that have artwork become accent faces, each placed with the pose of its wall
        // plane. Accent planes are exported only when the body has neither a rim nor ribs.
        var accents = labels.Where((label) => label.All.Length > 0)
            .Select((label) => TemplateAccentFace.RaisedOnly(
                PenHolderGeometry.FacePose(label.Area.YPlane), label.All, label.Relief)).ToList();
        // TagParts returns a tuple, and only its first item, the per-triangle tagging, is encoded
        // into the output.
        var tagging = TemplateAccentTagger.TagParts(body, accents, token);
        var outputs = new CadPartSetTemplateOutput(
            "body",
            request.ItemId,
            request.Name,
            body,
            CadRigidPose.Identity,
            CadTemplateInstance.Hash(body))
        {
            PrintPose = "open-up",
            AccentTriangles = TemplateAccentTriangles.Encode(tagging.Item1),
            AccentPlanes = accents.Count > 0
                && model.Rim is null && ribs is null ? TemplateAccentTagger.Planes(accents) : null,
            AccentEngraved = TemplateAccentTagger.Engraved(accents)
        };
        // The stored parameters are copied into a new ordinal dictionary. No QR codes are used, so
        // empty dictionaries are passed both to the instance and to its input fingerprint. The
        // fingerprint hashes the same values, texts, patterns and the single output's role and
        // item id.
        var instance = new CadPartSetTemplateInstance(
            request.InstanceId,
            "containers.pen-holder",
            1,
            1,
            1,
            values.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.Ordinal),
            texts,
            patterns,
            new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal),
            [outputs],
            request.Origin,
            measures,
            messages,
            request.Name,
            CadPartSetTemplateInstance.ComputeInputFingerprint(
                "containers.pen-holder",
                values,
                texts,
                patterns,
                new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal),
                [(outputs.Role, outputs.ItemId)],
                request.Origin,
                1))
        {
            ResultVersion = request.ResultVersion
        };
        // The instance validates itself before it is returned, so a failure here surfaces as that
        // method's exception rather than as a PenHolderGenerationException.
        instance.Validate();
        return instance;
    }

    /// <summary>读取层已允许编辑，因此标识重叠和取物缺口必须在几何生成前阻止。</summary>
    private static void CheckLabels(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PenHolderModel model,
        PenHolderLabelArt[] labels,
        IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns,
        CancellationToken token)
    {
        // Only the first overlapping pair is reported. The label switched off in the suggestion is
        // the first's target when it ends with "-all", otherwise the second's, whether or not that
        // one ends with "-all".
        if (Overlap(labels) is (var first, var second))
        {
            // 相互重叠各自保存内容，不合并成一个字符串。
            string? all = first.Target.EndsWith("-all", StringComparison.Ordinal)
                ? first.Target : second.Target;
            string? recovery = PenHolderTemplateDefinition.LabelId(all!, "mode") + "=none";
            // Setting that label's mode to none is offered only if the corrected values evaluate
            // to a valid model; otherwise the correction passed is null.
            bool recoveryValid = PenHolderParameterResolver
                .Evaluate(PenHolderParameterResolver.Correct(values, "set:" + recovery)).IsValid;
            throw new PenHolderGenerationException(
                PenHolderTemplateDefinition.LabelId(all!, "dx"),
                "C-PEN-LAB-OVERLAP",
                $"「{PenHolderTemplateDefinition.TargetName(first.Target)}」与「{
                    PenHolderTemplateDefinition.TargetName(second.Target)}」的标识内容重叠（净距 < {
                    PenHolderParameterResolver.F(2)} mm）：两个目标各自保存内容，不合并成一个字符串。",
                recoveryValid ? "set:" + recovery : null);
        }
        // Without a notch there is nothing more to check.
        if (model.Notch is not { } notch)
        {
            return;
        }
        // Only the label targeting S04-T1 is tested against the notch, and a missing label counts
        // as no conflict.
        var pad = labels.FirstOrDefault(label => label.Target == "S04-T1");
        if (pad is null || !HitsNotch(pad, notch))
        {
            return;
        }
        // 只挪托盘标识：离开缺口限量的横向偏移；停用口可一键恢复，
        // 两种恢复都不改变缺口本身，也不会把字切开。
        var candidates = new List<string>();
        // Disabling the notch is listed first, and only when the model stays valid without it.
        if (PenHolderParameterResolver.Evaluate(PenHolderParameterResolver.Correct(
                values, "set:s4.ntOn=false")).IsValid)
        {
            candidates.Add("set:s4.ntOn=false");
        }
        string offset = PenHolderTemplateDefinition.LabelId("S04-T1", "dx");
        double baseOffset = PenHolderParameterResolver.N(values, offset);
        // Starting from the current offset, each side is tried at 4, 6, … 40 in that order, left
        // side first. For example, with a base of 0 the tries are -4 … -40 and then 4 … 40. The
        // first offset on each side that evaluates, still has the notch and label, lays out and
        // clears the notch is kept, so there are at most three candidates.
        foreach (int side in new[] { -1, 1 })
        {
            for (int extra = 4; extra <= 40; extra += 2)
            {
                string action = "set:" + offset + "="
                    + PenHolderParameterResolver.Invariant(baseOffset + side * extra);
                var shifted = PenHolderParameterResolver.Correct(values, action);
                var shiftedModel = PenHolderParameterResolver.Evaluate(shifted);
                if (!shiftedModel.IsValid || shiftedModel.Notch is not { } hole)
                {
                    continue;
                }
                var moved = shiftedModel.Labels.FirstOrDefault(
                    label => label.Target == "S04-T1");
                if (moved is null)
                {
                    continue;
                }
                try
                {
                    // A layout that throws for the shifted values just rules that offset out; it
                    // does not end the search.
                    var artwork = PenHolderGeometry.Layout(
                        shifted, shiftedModel, moved, texts, patterns, false, token);
                    if (HitsNotch(artwork, hole))
                    {
                        continue;
                    }
                }
                catch (PenHolderGenerationException)
                {
                    continue;
                }
                candidates.Add(action);
                break;
            }
        }
        // This always throws once a conflict is found, even when no candidate was found. The
        // message reports the notch span from Offset ± Width/2 and the label's U0…U1 and top V1.
        throw new PenHolderGenerationException(
            offset,
            "C-PEN-LAB-NOTCH",
            $"托盘前壁标识与取物缺口重叠：缺口 {PenHolderParameterResolver.F(Math.Round(
                notch.Offset - notch.Width / 2, 2))
            }…{PenHolderParameterResolver.F(Math.Round(notch.Offset + notch.Width / 2, 2))
            } mm、底 {PenHolderParameterResolver.F(Math.Round(notch.Bottom, 2))}；标识 {
            PenHolderParameterResolver.F(Math.Round(pad.U0, 1))}…{
            PenHolderParameterResolver.F(Math.Round(pad.U1, 1))} mm、顶 {
            PenHolderParameterResolver.F(Math.Round(pad.V1, 1))}。不把字切开、不自动移位。",
            null,
            candidates);
    }

    /// <summary>两个标识的行体或厚垫包围盒在平面内须保持净距。</summary>
    private static (PenHolderLabelArt First, PenHolderLabelArt Second)? Overlap(
        PenHolderLabelArt[] labels)
    {
        // Each unordered pair is checked once, and the first pair found is returned. With zero or
        // one label the result is null.
        for (var i = 0; i < labels.Length; i++)
        {
            for (var j = i + 1; j < labels.Length; j++)
            {
                var (left, right, bottom, top) = labels[i].Box;
                var (otherLeft, otherRight, otherBottom, otherTop) = labels[j].Box;
                // Each box is widened by 2, so a 1.5 gap still counts as overlap; for example, a
                // right edge of 10 against a left edge of 11.5 gives 11.5 < 12. All four axis
                // tests must hold for the pair to overlap.
                if (left < otherRight + 2
                    && otherLeft < right + 2
                    && bottom < otherTop + 2
                    && otherBottom < top + 2)
                {
                    return (labels[i], labels[j]);
                }
            }
        }
        return null;
    }

    /// <summary>缺口开口边沿是几何门之外的第二道使用者安全要求，测平面投影行体。</summary>
    private static bool HitsNotch(PenHolderLabelArt label, PenHolderNotch notch)
    {
        // The notch's U span is widened by Span on both sides. For example, Offset 0 and Width 20
        // give -12…12, so a label spanning 11…30 overlaps in U. It then hits only if its top V1
        // lies above Bottom - 2.
        const double Span = 2;
        return label.U0 < notch.Offset + notch.Width / 2 + Span
            && notch.Offset - notch.Width / 2 - Span < label.U1
            // 标识顶到缺口底不足净距。
            && label.V1 > notch.Bottom - Span;
    }

    private CadMeshData Build(
        PenHolderModel model,
        PenHolderLabelArt[] labels,
        PenHolderRibLayout? ribs,
        CancellationToken token)
    {
        // Each band becomes a prism from Z = 0 to its own height. The union is skipped when there
        // is only one band.
        var bands = PenHolderGeometry.Bands(model);
        var layers = bands.Select((band) => PenHolderGeometry.Prism(
            [PenHolderGeometry.ToRing(band.Polygon)], 0, band.Height, token)).ToList();
        var outline = layers.Count == 1 ? layers[0] : hcl.Union(layers, token);
        token.ThrowIfCancellationRequested();
        // Cavities run from the floor thickness Tf to one unit above the total height, so the
        // subtraction opens the top instead of leaving a thin lid.
        var cavities = PenHolderGeometry.Cavities(model).Select((polygon)
            => PenHolderGeometry.Prism(
                [PenHolderGeometry.ToRing(polygon)], model.Tf, model.TotalHeight + 1, token)).ToList();
        var shell = hcl.Subtract(outline, cavities, token);
        var parts = new List<CadMeshData> { shell };
        if (model.Rim is { } rim)
        {
            // Bands are grouped by height rounded to 9 digits, so float noise does not split equal
            // heights. One rim ring is built per distinct top.
            foreach (var band in bands.GroupBy((band) => Math.Round(band.Height, 9)))
            {
                token.ThrowIfCancellationRequested();
                var top = band.Key;
                var full = PenHolderGeometry.RimRing(model, top, token);
                // Boxes of the bands at other heights, spanning from top - Rb - 2 to top + K + 2,
                // are cut out of that ring. The ring survives only over bands at its own height.
                var flat = bands.Where((band) => Math.Abs(band.Height - top) > 1e-9)
                    .Select((band) => PenHolderGeometry.BandBox(
                        band, top - rim.Rb - 2, top + rim.K + 2, token)).ToList();
                parts.Add(flat.Count == 0 ? full : hcl.Subtract(full, flat, token));
            }
        }
        if (ribs is not null)
        {
            foreach (var rib in ribs.Ribs)
            {
                // Each rib is extruded between its own Z0 and Z1.
                parts.Add(PenHolderGeometry.Prism(
                    [PenHolderGeometry.RibSection(rib)], rib.Z0, rib.Z1, token));
            }
        }
        foreach (var label in labels)
        {
            token.ThrowIfCancellationRequested();
            // A pad is added even when the label has no artwork. Artwork is skipped when All is
            // empty.
            if (label.IsPad)
            {
                parts.Add(PenHolderGeometry.Pad(model, label, token));
            }
            if (label.All.Length == 0)
            {
                continue;
            }
            string text = PenHolderTemplateDefinition.LabelId(label.Target, "text");
            string pattern = PenHolderTemplateDefinition.LabelId(label.Target, "pat");
            // Text and pattern are raised from -0.02 up to the relief, in face-local coordinates,
            // and then moved onto the wall plane. A section that does not close is reported
            // against the label's text or pattern field id.
            foreach (var artwork in hcl.Raised(
                [(text, label.Text), (pattern, label.Pattern)], -0.02, label.Relief,
                (field, _) => new PenHolderGenerationException(
                    field, "B-SECTION-OPEN", "文字或图案截面挤出后不闭合，本次未更新，保持上次有效结果；可更换字体、调整字高或图案后重试。"),
                token))
            {
                parts.Add(DeskPlateGeometryKit.Transform(
                    artwork, PenHolderGeometry.FacePose(label.Area.YPlane)));
            }
        }
        // Everything is fused in one union, or returned directly when only the shell remains.
        var fused = parts.Count == 1 ? parts[0] : hcl.Union(parts, token);
        token.ThrowIfCancellationRequested();
        if (model.Notch is not null)
        {
            // 缺口切标识行体与筒内垫：排在最后，防止后加标识再切回通孔。
            return hcl.Subtract(fused, [PenHolderGeometry.Notch(model, token)], token);
        }
        return fused;
    }

    /// <summary>
    /// Keys are ordinal. Per-cell, per-divider and per-label entries are built from ids and
    /// targets, so equal ids would overwrite one another.
    /// </summary>
    private static Dictionary<string, double> Measures(
        PenHolderModel model,
        PenHolderLabelArt[] labels,
        PenHolderRibLayout? ribs,
        PenHolderEnvelope envelope)
    {
        var measures = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["outer.w"] = model.Outer.Width,
            ["outer.d"] = model.Outer.Depth,
            ["outer.s"] = model.S,
            ["cavity.w"] = model.Cavity.Width,
            ["cavity.d"] = model.Cavity.Depth,
            ["h"] = model.H,
            ["h.total"] = model.TotalHeight,
            ["wall.t"] = model.Tw,
            ["floor.t"] = model.Tf,
            ["divider.t"] = model.Td,
            ["cells"] = model.Cells.Count,
            ["dividers"] = model.Dividers.Count,
            ["envelope.x0"] = envelope.X0,
            ["envelope.x1"] = envelope.X1,
            ["envelope.y0"] = envelope.Y0,
            ["envelope.y1"] = envelope.Y1,
            ["envelope.z1"] = envelope.Z1
        };
        // Each cell contributes eight values under the prefix cell.<id>.
        foreach (var cell in model.Cells)
        {
            string prefix = "cell." + cell.Id + ".";
            measures[prefix + "w"] = cell.Width;
            measures[prefix + "d"] = cell.Depth;
            measures[prefix + "h"] = cell.Height;
            measures[prefix + "hv"] = cell.VerticalNet;
            measures[prefix + "high"] = cell.HighWall;
            measures[prefix + "ow"] = cell.OpenWidth;
            measures[prefix + "od"] = cell.OpenDepth;
            measures[prefix + "area"] = cell.Area;
        }
        // Dividers are keyed by their position in the model's list, not by an id.
        for (var i = 0; i < model.Dividers.Count; i++)
        {
            measures[$"divider{i}.h"] = model.Dividers[i].Height;
            measures[$"divider{i}.c"] = model.Dividers[i].Center;
            measures[$"divider{i}.segments"] = model.Dividers[i].Segments.Count;
        }
        // Row depths are reported only when the available depth is positive.
        if (model.Metrics.AvailableDepth > 0)
        {
            measures["rows.front"] = model.Metrics.FrontDepth;
            measures["rows.back"] = model.Metrics.BackDepth;
            measures["rows.cross"] = model.Metrics.CrossCenter;
        }
        if (model.Notch is { } notch)
        {
            measures["notch.w"] = notch.Width;
            measures["notch.d"] = notch.Depth;
            measures["notch.bottom"] = notch.Bottom;
            measures["notch.offset"] = notch.Offset;
            // 底壁残余厚度 = 底垫厚；0 表示整孔贯通。
            measures["notch.residual"] = notch.Bottom - model.Tf;
        }
        if (model.Rim is { } rim)
        {
            measures["rim.k"] = rim.K;
            measures["rim.rb"] = rim.Rb;
        }
        if (ribs is not null)
        {
            measures["ribs.count"] = ribs.Ribs.Count;
            measures["ribs.runs"] = ribs.Runs.Count;
            measures["ribs.perimeter"] = ribs.Perimeter;
            // A non-finite minimum gap is left out instead of being stored.
            if (double.IsFinite(ribs.MinimumGap))
            {
                measures["ribs.gap"] = ribs.MinimumGap;
            }
            // The pitch is taken from the first run that has any ribs. When no run has ribs, the
            // key is absent.
            if (ribs.Runs.FirstOrDefault(run => run.Count > 0) is { } run)
            {
                measures["ribs.pitch"] = run.Pitch;
            }
        }
        // Each label's box, relief and wall plane are always recorded. Pad size and artwork bounds
        // are added only when they exist.
        foreach (var label in labels)
        {
            string prefix = "label." + label.Target + ".";
            measures[prefix + "th"] = label.Height;
            measures[prefix + "u0"] = label.U0;
            measures[prefix + "u1"] = label.U1;
            measures[prefix + "v0"] = label.V0;
            measures[prefix + "v1"] = label.V1;
            measures[prefix + "rel"] = label.Relief;
            measures[prefix + "plane"] = label.Area.YPlane;
            if (label.IsPad)
            {
                measures[prefix + "pad.w"] = label.PadU1 - label.PadU0;
                measures[prefix + "pad.h"] = label.PadV1 - label.PadV0;
                measures[prefix + "pad.edge"] = label.PadEdge;
            }
            if (label.All.Length > 0)
            {
                // Artwork bounds come from the planar outlines themselves, so they can differ from
                // the label's U0…U1 and V0…V1 box.
                var bounds = NameplatePlanarGeometry.Bounds(label.All);
                measures[prefix + "minU"] = bounds.Left;
                measures[prefix + "maxU"] = bounds.Right;
                measures[prefix + "minV"] = bounds.Bottom;
                measures[prefix + "maxV"] = bounds.Top;
            }
        }
        return measures;
    }
}
