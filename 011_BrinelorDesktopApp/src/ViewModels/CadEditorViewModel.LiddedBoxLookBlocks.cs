/*
 * Builds the lidded-box settings panel blocks and the thumbnails for its graphic choices.
 * RefreshLiddedBoxCouponBlock and RefreshLiddedBoxLookBlocks each get a block from LidBlock and
 * fill its lines, chips, actions and notices. They draw on the resolved parameter values, the
 * model and, when an instance is shown, its measurements, then pass the block to vm.SetBlock under
 * a fixed key. A section that does not apply gets null instead. Chip and action commands change
 * shared fields such as _lidCouponMaterial or _lidTarget, or call the adopt and generate methods.
 * FillLiddedBoxChoices fills graphic fields with options whose previews come from
 * LidShapeThumbnail and LidTypeThumbnail, which build polygons by planar difference and union.
 */
using System.Numerics;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using CadMeasurement = TorviNia.Core.Models.CadMeasurement;
using CadVector2 = TorviNia.Core.Models.CadVector2;
using CadVector3 = TorviNia.Core.Models.CadVector3;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Fills the "coupon" block. It shows the coupon levels for the current lid type, and each
    /// existing auxiliary item made from this lid edit, marked same or stale against the current
    /// fit fingerprint. It offers Generate and Adopt actions and the saved fit record.
    /// </summary>
    private void RefreshLiddedBoxCouponBlock(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        TorviNia.Core.Templates.LiddedBoxModel model)
    {
        // The coupon field id depends on model.Lid, and the levels use the same key, so the text
        // and the adopted value refer to one field.
        var id = TorviNia.Core.Templates.LiddedBoxTemplateDefinition.CouponField(model.Lid);
        var block = LidBlock("coupon");
        // Every level is formatted with F and joined with " / ", so three levels give "a / b / c".
        var levels = string.Join(" / ", TorviNia.Core.Templates.LiddedBoxTemplateDefinition.CouponLevels[model.Lid].Select(l => TorviNia.Core.Templates.LiddedBoxParameterResolver.F(l)));
        // The fingerprint exists only for a valid model. When it is null, `same` below is false
        // for every item, so each item is shown as stale and no Adopt action is offered.
        var fp = model.IsValid ? TorviNia.Core.Templates.LiddedBoxParameterResolver.BaseFingerprint(model.FitValues) : null;
        // Picks the items whose Auxiliary points back to the current lid edit's instance. With no
        // _lidEdit, the condition fails for every item and the list is empty.
        var existing = (_session.Document.Items ?? Array.Empty<TorviNia.Core.Models.CadDesignItem>())
            .Where(i => i.Auxiliary is { } ax && _lidEdit != null && ax.SourceInstanceId == _lidEdit.InstanceId).ToArray();
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["LiddedBox.Panel.Coupon.Levels"], CadTexts.Format("LiddedBox.Panel.Coupon.Levels." + model.Lid, id, levels), "Design.LiddedBox.Coupon.Levels"),
        };
        var actions = new List<DeskPlateAction>();
        // Commands are built only when the edit can output and has a committed state. Otherwise
        // the action gets a null command and carries the NotReady text.
        var ready = _lidEdit is { CanOutput: true, Committed: not null };
        foreach (var item in existing)
        {
            var ax = item.Auxiliary!;
            var same = fp != null && ax.SourceFitFingerprint == fp;
            // The coupon value is read from the item's own FitValues under the field id. If the
            // dictionary or the key is missing, it stays null.
            double? coupon = ax.FitValues != null && ax.FitValues.TryGetValue(id, out var fit) ? fit : null;
            // Items of piece "box", "slide" or "neck" never offer a coupon value, even if they
            // store one. Only the remaining pieces can be adopted.
            if ((ax.Piece == "box" || ax.Piece == "slide" || ax.Piece == "neck") && coupon.HasValue)
                coupon = null;
            // The automation id takes the first eight characters of the id's "N" string, so each
            // existing item gets its own line id.
            lines.Add(new DeskPlateLine(item.Name, CadTexts[same ? "LiddedBox.Panel.Coupon.Same" : "LiddedBox.Panel.Coupon.Stale"], "Design.LiddedBox.Coupon.Existing." + item.Id.ToString("N")[..8]));
            // Adopt is offered only when the item has a coupon value and was made from the same
            // fit fingerprint. A stale item is listed but cannot be adopted.
            if (coupon.HasValue && same)
                actions.Add(new DeskPlateAction(
                    CadTexts.Format("LiddedBox.Panel.Coupon.Adopt", id, TorviNia.Core.Templates.LiddedBoxParameterResolver.F(coupon.Value)),
                    ready ? new RelayCommand(() => AdoptLiddedBoxCoupon(item.Id)) : null,
                    "Design.LiddedBox.Coupon.Adopt." + item.Id.ToString("N")[..8],
                    "soft", CadTexts["LiddedBox.Panel.Coupon.NotReady"]));
        }
        // The fit record line appears only when "fitRec.on" is set. It shows the recorded field,
        // value, material and date text.
        if (TorviNia.Core.Templates.LiddedBoxParameterResolver.B(values, "fitRec.on"))
        {
            var recField = TorviNia.Core.Templates.LiddedBoxParameterResolver.E(values, "fitRec.field");
            var recVal = TorviNia.Core.Templates.LiddedBoxParameterResolver.N(values, "fitRec.value");
            // The record counts as current when the field's present value is within 5E-4 of the
            // recorded one. Recorded 0.20 with current 0.2003 differ by 0.0003, giving
            // RecordValue; current 0.201 differs by 0.001, giving RecordChanged.
            var onFit = Math.Abs(TorviNia.Core.Templates.LiddedBoxParameterResolver.N(values, recField) - recVal) < 5E-4;
            lines.Add(new DeskPlateLine(
                CadTexts["LiddedBox.Panel.Coupon.Record"],
                CadTexts.Format(onFit ? "LiddedBox.Panel.Coupon.RecordValue" : "LiddedBox.Panel.Coupon.RecordChanged",
                    recField,
                    TorviNia.Core.Templates.LiddedBoxParameterResolver.F(recVal),
                    TorviNia.Core.Templates.LiddedBoxParameterResolver.E(values, "fitRec.mat"),
                    TorviNia.Core.Templates.LiddedBoxParameterResolver.T(values, "fitRec.date")),
                "Design.LiddedBox.Coupon.Record"));
        }
        block.Lines = lines;
        // One chip per material. Clicking it stores the material in _lidCouponMaterial and
        // rebuilds the whole panel, so the chip's selected flag is recomputed from that field.
        block.Chips = new[] { "PLA", "PETG", "other" }.Select(material =>
            new DeskPlateChip(CadTexts["LiddedBox.Panel.Coupon.Material." + material], "",
                "Design.LiddedBox.Coupon.Material." + material, new RelayCommand(() => { _lidCouponMaterial = material; RefreshLiddedBoxPanel(); }), _lidCouponMaterial == material)).ToList();
        // Generate is inserted at index 0, so it comes before every Adopt action. Its label count
        // is levels plus one, so four levels read as five. It needs both readiness and a valid
        // model.
        actions.Insert(0, new DeskPlateAction(
            CadTexts.Format("LiddedBox.Panel.Coupon.Generate", TorviNia.Core.Templates.LiddedBoxTemplateDefinition.CouponLevels[model.Lid].Count + 1),
            ready && model.IsValid ? new AsyncRelayCommand(GenerateLiddedBoxCouponsAsync) : null,
            "Design.LiddedBox.Coupon.Generate", "soft", CadTexts["LiddedBox.Panel.Coupon.NotReady"]));
        block.Actions = actions;
        block.Notices = new[] { new DeskPlateNotice(Controls.PpNoticeKind.Info, CadTexts["LiddedBox.Panel.Coupon.Rule"], "Design.LiddedBox.Coupon.Rule") };
        vm.SetBlock("coupon", block);
    }

    /// <summary>
    /// Fills the look-related blocks for the current target _lidTarget: target summaries, text and
    /// figure, decoration notes, pattern tools, border, and required resources. `shown` supplies
    /// the measured values when present.
    /// </summary>
    private void RefreshLiddedBoxLookBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        TorviNia.Core.Templates.LiddedBoxModel model,
        TorviNia.Core.Templates.CadPartSetTemplateInstance? shown)
    {
        // With no shown instance, mm is null and every measured line below is skipped.
        var mm = shown?.Measurements;

        // 文字目标 —— 各表面的内容摘要。
        var target = LidBlock("label-target");
        // One chip per target, each showing its content summary. Clicking a chip calls
        // SelectLiddedBoxTarget, and the chip for the current target is marked selected.
        target.Chips = TorviNia.Core.Templates.LiddedBoxTemplateDefinition.Targets.Select(t =>
            new DeskPlateChip(UiTexts["LiddedBox.Target." + t], LidContentSummary(values, t), "Design.LiddedBox.Target." + t,
                new RelayCommand(() => SelectLiddedBoxTarget(t)), t == _lidTarget)).ToList();
        // The same summaries are repeated as lines, one per target, in the same order as the
        // chips.
        target.Lines = TorviNia.Core.Templates.LiddedBoxTemplateDefinition.Targets.Select(t =>
            new DeskPlateLine(UiTexts["LiddedBox.Target." + t], LidContentSummary(values, t), "Design.LiddedBox.TargetSummary." + t)).ToList();
        target.Notices = new[] { new DeskPlateNotice(Controls.PpNoticeKind.Info, CadTexts["LiddedBox.Panel.Target.Rule"], "Design.LiddedBox.Target.Rule") };
        vm.SetBlock("label-target", target);

        // 文字 —— 字数、段落数与实测尺寸。
        var text = LidBlock("text-figure");
        // Text count and paragraphs are taken from the current target's text parameter only.
        var entry = TorviNia.Core.Templates.LiddedBoxParameterResolver.T(values, TorviNia.Core.Templates.LiddedBoxTemplateDefinition.TextId(_lidTarget, "text"));
        var textLines = new List<DeskPlateLine>
        {
            new(CadTexts["LiddedBox.Panel.Text.Count"], CadTexts.Format("LiddedBox.Panel.Text.CountValue",
                TorviNia.Core.Templates.LiddedBoxParameterResolver.TextCount(entry),
                160,
                TorviNia.Core.Templates.LiddedBoxParameterResolver.Paragraphs(entry).Count), "Design.LiddedBox.Text.Count"),
        };
        // Measurement keys are prefixed with the target, for example "top.th". A missing line
        // count defaults to 0 through GetValueOrDefault. The size uses "—" when no width was
        // measured.
        if (mm != null && mm.TryGetValue($"{_lidTarget}.th", out var textH))
            textLines.Add(new DeskPlateLine(
                CadTexts.Format("LiddedBox.Panel.Text.Actual", shown!.ResultVersion),
                CadTexts.Format("LiddedBox.Panel.Text.ActualValue", LidMm(textH),
                    TorviNia.Core.Templates.LiddedBoxParameterResolver.F(mm.GetValueOrDefault($"{_lidTarget}.lines")),
                    mm.TryGetValue($"{_lidTarget}.text.w", out var tw2) ? LidT2(tw2, mm.GetValueOrDefault($"{_lidTarget}.text.h")) : "—"),
                "Design.LiddedBox.Text.Actual"));
        // The residual line applies only to the top target and only when the model reports a
        // residual.
        if (_lidTarget == "top" && model.Top.Residual is { } residual)
            textLines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Text.Residual"], $"{LidMm(residual)} mm", "Design.LiddedBox.Text.Residual"));
        // The front area size is shown as width X1−X0 by height Y1−Y0, with a label that differs
        // for "pad" and other kinds.
        if (_lidTarget == "front" && model.Front.Active)
            textLines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Text.FrontArea"],
                CadTexts.Format(model.Front.Kind == "pad" ? "LiddedBox.Panel.Text.FrontPad" : "LiddedBox.Panel.Text.FrontFace",
                    LidT2(model.Front.Area.X1 - model.Front.Area.X0, model.Front.Area.Y1 - model.Front.Area.Y0)), "Design.LiddedBox.Text.FrontArea"));
        text.Lines = textLines;

        // 顶面草图小样。
        if (_lidTarget == "top" && model.HasGeometry && model.Top.Outline.Length > 2)
        {
            text.Figure = LidTopFigure(model, out var accent);
            text.FigureAccent = accent;
            text.FigureCaption = CadTexts["LiddedBox.Panel.Text.Caption"];
        }
        else
        {
            text.Figure = null;
            text.FigureAccent = null;
            text.FigureCaption = "";
        }
        // Lid "C03" on the top target gets its own slide rule notice; every other case gets the
        // general text rule.
        text.Notices = new[] { new DeskPlateNotice(Controls.PpNoticeKind.Info, CadTexts[model.Lid == "C03" && _lidTarget == "top" ? "LiddedBox.Panel.Text.RuleSlide" : "LiddedBox.Panel.Text.Rule"], "Design.LiddedBox.Text.Rule") };
        vm.SetBlock("text-figure", text);

        // 模型装饰 —— 只读提示与规则。
        var deco = LidBlock("deco-note");
        var decoLines = new List<DeskPlateLine>();
        // The ribbon line shows the axis choice name plus width and height. A notch line follows
        // only when the ribbon has a notch rule.
        if (model.Top.Ribbon is { } rib)
        {
            decoLines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Deco.Ribbon"],
                CadTexts.Format("LiddedBox.Panel.Deco.RibbonValue",
                    LiddedBoxChoiceName(TorviNia.Core.Templates.LiddedBoxTemplateDefinition.DecoId("top", "ribAx"), rib.Axis),
                    TorviNia.Core.Templates.LiddedBoxParameterResolver.F(rib.Width), TorviNia.Core.Templates.LiddedBoxParameterResolver.F(rib.Height)), "Design.LiddedBox.Deco.Ribbon"));
            if (rib.NotchRule is { } nr)
                decoLines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Deco.AtNotch"], CadTexts["LiddedBox.Panel.Deco.Notch." + nr], "Design.LiddedBox.Deco.AtNotch"));
        }
        // The "support ok" line appears only when the top has features and no overhangs.
        if (model.Top.Overhangs.Count == 0 && model.Top.Features.Count > 0)
            decoLines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Deco.Support"], CadTexts["LiddedBox.Panel.Deco.SupportOk"], "Design.LiddedBox.Deco.Support"));
        deco.Lines = decoLines;
        deco.Notices = new[] { new DeskPlateNotice(Controls.PpNoticeKind.Info, _lidTarget == "front" ? CadTexts["LiddedBox.Panel.Deco.FrontRule"] : CadTexts["LiddedBox.Panel.Deco.Rule"], "Design.LiddedBox.Deco.Rule") };
        vm.SetBlock("deco-note", deco);

        // 图案：pattern-tools 块。
        if (TorviNia.Core.Templates.LiddedBoxParameterResolver.PatternActive(values, _lidTarget))
        {
            var host = LiddedPatternHost();
            if (host is not null)
            {
                var patterns = PatternTools(host, _lidTarget);
                var pat = TorviNia.Core.Templates.LiddedBoxParameterResolver.E(values, TorviNia.Core.Templates.LiddedBoxTemplateDefinition.DecoId(_lidTarget, "pat"));
                patterns.Caption = CadTexts.Format("LiddedBox.Panel.PatternCaption", UiTexts["LiddedBox.Target." + _lidTarget]);
                // The imported flag tells the actions whether the selected pattern id is one of
                // the import ids.
                patterns.Actions = PatternToolActions(host, _lidTarget, pat, TorviNia.Core.Templates.LiddedBoxTemplateDefinition.ImportPatternIds.Contains(pat));
                RefreshPatternOptions(host, _lidTarget);
                vm.SetBlock("pattern-tools", patterns);
            }
            else
            {
                vm.SetBlock("pattern-tools", null);
            }
        }
        else
        {
            vm.SetBlock("pattern-tools", null);
        }

        // The pattern editor block is refreshed whenever a host exists, even when the
        // pattern-tools block was just cleared.
        var editor = LiddedPatternHost();
        if (editor is not null)
            RefreshPatternEditorBlock(editor);

        // 边框：实测尺寸、规则与安全区。
        var brd = LidBlock("border-note");
        // The border block exists only when the top has a border; otherwise it is set to null.
        if (model.Top.Border is { } ds)
        {
            var lines = new List<DeskPlateLine>();
            // The measured line is added only when "border.ow" is present. The other three border
            // keys default to 0 if missing.
            if (mm != null && mm.TryGetValue("border.ow", out var dw))
                lines.Add(new DeskPlateLine(CadTexts.Format("LiddedBox.Panel.Border.Actual", shown!.ResultVersion),
                    CadTexts.Format("LiddedBox.Panel.Border.ActualValue", LidT2(dw, mm.GetValueOrDefault("border.od")),
                        LidT2(mm.GetValueOrDefault("border.hw"), mm.GetValueOrDefault("border.hd")),
                        TorviNia.Core.Templates.LiddedBoxParameterResolver.F(ds.Width), TorviNia.Core.Templates.LiddedBoxParameterResolver.F(0.6)), "Design.LiddedBox.Border.Actual"));
            lines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Border.Rule"], CadTexts["LiddedBox.Panel.Border.Rule." + ds.Rule], "Design.LiddedBox.Border.RuleLine"));
            // The safe-zone line uses the largest absolute X among the outer border points. Points
            // at X −30.5 and 31.2 give 31.2.
            if (model.Slide is { } sl)
                lines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Border.Safe"],
                    CadTexts.Format("LiddedBox.Panel.Border.SafeValue", LidMm(ds.Outer.Max(p => Math.Abs(p.X))), LidMm(sl.Safe), LidMm(sl.LipInner)), "Design.LiddedBox.Border.Safe"));
            brd.Lines = lines;
            // Notices are set to an empty array, so no notice is shown for this block.
            brd.Notices = Array.Empty<DeskPlateNotice>();
            vm.SetBlock("border-note", brd);
        }
        else
        {
            vm.SetBlock("border-note", null);
        }

        // 资源：各表面所需的字体与图案。
        var res = LidBlock("resources");
        // Text slots are mapped to their targets and de-duplicated. Two slots on the same target
        // produce only one font line.
        var targets = TorviNia.Core.Templates.LiddedBoxParameterResolver.RequiredTextSlots(values)
            .Select(s => LiddedTargetOf(s.Slot)).Distinct().ToArray();
        var resLines = new List<DeskPlateLine>();
        // The font is looked up in _lidFaces by the target's font id. If none is found, the shared
        // Missing text is shown.
        resLines.AddRange(targets.Select(t => new DeskPlateLine(CadTexts.Format("LiddedBox.Panel.Resource.Font", UiTexts["LiddedBox.Target." + t]),
            _lidFaces.GetValueOrDefault(TorviNia.Core.Templates.LiddedBoxTemplateDefinition.TextId(t, "font"))?.DisplayName ?? CadTexts["PenHolder.Panel.Resource.Missing"], "Design.LiddedBox.Resource." + t)));
        // When no target needs a font, a single "not needed" line replaces the font list.
        if (targets.Length == 0)
            resLines.Add(new DeskPlateLine(CadTexts["PenHolder.Panel.Resource.Fonts"], CadTexts["PenHolder.Panel.Resource.NotNeeded"], "Design.LiddedBox.Resource.None"));
        // Adds one line per required pattern. Import ids get a generic "imported" label, and the
        // others get their pattern label.
        resLines.AddRange(TorviNia.Core.Templates.LiddedBoxParameterResolver.RequiredPatterns(values)
            .Select(p => new DeskPlateLine(CadTexts.Format("LiddedBox.Panel.Resource.Pattern", UiTexts["LiddedBox.Target." + LiddedTargetOf(p.Slot)]),
                TorviNia.Core.Templates.LiddedBoxTemplateDefinition.ImportPatternIds.Contains(p.PatternId)
                    ? CadTexts["LiddedBox.Panel.Resource.Imported"] : TemplateGraphicText.PatternLabel(p.PatternId), "Design.LiddedBox.Resource.Pattern." + LiddedTargetOf(p.Slot))));
        res.Lines = resLines;
        res.Notices = new[] { new DeskPlateNotice(Controls.PpNoticeKind.Info, CadTexts["LiddedBox.Panel.Resource.Rule"], "Design.LiddedBox.Resource.Rule") };
        vm.SetBlock("resources", res);
    }

    /// <summary>某表面当前内容的一句话摘要：文字与装饰名。</summary>
    private string LidContentSummary(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values, string target)
    {
        // Parts are the text, with newlines replaced by " / ", and the decoration name, joined
        // with " · ". When both are absent, the None text is returned.
        var parts = new List<string>();
        if (TorviNia.Core.Templates.LiddedBoxParameterResolver.TextActive(values, target))
            parts.Add(CadTexts.Format("LiddedBox.Panel.Content.Text", TorviNia.Core.Templates.LiddedBoxParameterResolver.T(values, TorviNia.Core.Templates.LiddedBoxTemplateDefinition.TextId(target, "text")).Replace("\n", " / ", StringComparison.Ordinal)));
        var kind = TorviNia.Core.Templates.LiddedBoxParameterResolver.E(values, TorviNia.Core.Templates.LiddedBoxTemplateDefinition.DecoId(target, "kind"));
        // Kind "none" adds nothing, so a target with neither text nor decoration gets the None
        // summary.
        if (kind != "none")
            parts.Add(LiddedBoxChoiceName(TorviNia.Core.Templates.LiddedBoxTemplateDefinition.DecoId(target, "kind"), kind));
        return parts.Count == 0 ? CadTexts["LiddedBox.Panel.Content.None"] : string.Join(" · ", parts);
    }

    /// <summary>为图形参数字段填入选项与预览图，并刷新各表面的图案选项。</summary>
    private void FillLiddedBoxChoices(TemplateSettingsViewModel vm)
    {
        // Only graphic fields are filled here. Ids ending in ".pat" are skipped because their
        // options come from RefreshPatternOptions in the loop below.
        foreach (var field in vm.Fields.Values.Where(f => f.IsGraphic))
        {
            var id = field.Parameter.Id;
            if (!id.EndsWith(".pat", StringComparison.Ordinal))
            {
                // Single throws unless exactly one parameter in the definition has this id.
                var descriptor = TorviNia.Core.Templates.LiddedBoxTemplateDefinition.Definition.Parameters.Single(p => p.Id == id);
                var allowed = descriptor.AllowedValues.ToArray();
                // Each allowed value becomes an option with its choice name, a thumbnail and an
                // automation id made of the field's id plus the value. Fields whose id ends with
                // LidRole get lid-type thumbnails; all others get shape thumbnails.
                field.GraphicOptions = allowed.Select(c => new TemplateSettingsGraphicOption(
                        c, LiddedBoxChoiceName(id, c),
                        NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(c, 1,
                            id.EndsWith(TorviNia.Core.Templates.LiddedBoxTemplateDefinition.LidRole, StringComparison.Ordinal)
                                ? LidTypeThumbnail(c) : LidShapeThumbnail(c), "")),
                        field.AutomationId + "." + c))
                    .ToArray();
                // Called after replacing GraphicOptions, so the field's resources follow the new
                // options.
                field.RefreshResources();
            }
        }
        // LiddedPatternHost is called once per target; each non-null host gets its pattern options
        // refreshed for that target.
        foreach (var target in TorviNia.Core.Templates.LiddedBoxTemplateDefinition.Targets)
        {
            var host = LiddedPatternHost();
            if (host is not null)
                RefreshPatternOptions(host, target);
        }
    }

    /// <summary>
    /// Converts a ring of double-precision points to float Vector2 values for the planar geometry
    /// calls, so precision is reduced to float.
    /// </summary>
    private static Vector2[] LidV(IEnumerable<CadVector2> ring) => ring.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray();

    /// <summary>盒形缩略图：外轮廓减去内腔。</summary>
    private static CadVector2[][] LidShapeThumbnail(string shape)
    {
        // Each named shape has a fixed thumbnail size; any other shape uses the default pair.
        var (rw, rd) = shape switch { "circle" => (42.0, 42.0), "square" => (42.0, 42.0), "ellipse" => (56.0, 38.0), "heart" => (44.0, 44.0), _ => (50.0, 38.0) };
        var outline = TorviNia.Core.Templates.LiddedBoxOutline.Create(shape, rw, rd, 6.0, out _);
        // An outline that cannot be created yields an empty thumbnail instead of an exception.
        if (outline is null) return Array.Empty<CadVector2[]>();
        // Subtracts ring 3 from ring 0 of the outline, then converts the result back to CadVector2
        // rings.
        return TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(
            TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference(new[] { LidV(outline.Ring(0)) }, new[] { LidV(outline.Ring(3)) }));
    }

    /// <summary>盖类型缩略图。</summary>
    private static CadVector2[][] LidTypeThumbnail(string lid)
    {
        // The base rectangle is part of every lid-type thumbnail; the switch only adds shapes to
        // it.
        var parts = new List<Vector2[]>
        {
            BoxRect(0, 0, 4, 30),
        };
        // Each known lid code adds its own rectangles. Any other value adds four small triangles,
        // each shifted up by 3 units, plus two rectangles.
        switch (lid)
        {
            case "C01":
                parts.Add(BoxRect(-3, 22, 0, EmbossToolApartGap));
                parts.Add(BoxRect(-3, 31, 24, EmbossToolApartGap));
                break;
            case "C02":
                parts.Add(BoxRect(5, 22, 7, 32));
                parts.Add(BoxRect(0, 30, 24, 33));
                break;
            case "C03":
                parts.Add(BoxRect(-2, 30, 0, 36));
                parts.Add(BoxRect(-2, EmbossToolApartGap, 4, 36));
                parts.Add(BoxRect(2, 31, 24, 33));
                break;
            default:
                for (var i = 0; i < 4; i++)
                    parts.Add(new[] { new Vector2(-1.5f, 18f + i * 3f), new Vector2(0f, 17f + i * 3f), new Vector2(0f, 20f + i * 3f) });
                parts.Add(BoxRect(-5, 15, -3, EmbossToolApartGap));
                parts.Add(BoxRect(-5, 31, 24, EmbossToolApartGap));
                break;
        }
        // All parts are merged with a union, so overlapping rectangles become one outline before
        // conversion.
        return TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(
            TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(parts));
    }
}
