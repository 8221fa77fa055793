/*
 * Builds the pen holder settings panel's explanatory blocks and graphic option grids from the
 * parameter values, the evaluated model and the measurements of the last shown result.
 * RefreshPenHolderLookBlocks rebuilds the ribs, label target, label figure, pattern tools, rim and
 * font resource blocks in turn, and passes null to SetBlock to hide a block. The pattern search
 * and favorites state is one DoorSignPatternToolsViewModel, cached together with the panel it was
 * made for. Its FilterChanged handler and the favorites refresh reach
 * RefreshPenHolderPatternOptions through _penPanel and _penTarget. FillPenHolderChoices fills
 * every graphic field, handing ".pat" fields to that pattern refresh, while the static helpers
 * draw thumbnail outlines with NameplatePlanarGeometry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Panel read by the FilterChanged handler and by RefreshPenHolderFavoritePatterns; while it is
    /// null, both do nothing.
    /// </summary>
    private TemplateSettingsViewModel? _penPanel;
    /// <summary>
    /// Label target the user selected; when null, the look blocks fall back to the first target,
    /// and the pattern refresh handlers skip.
    /// </summary>
    private string? _penTarget;
    /// <summary>
    /// Cached pattern tools; they are valid only while _penPatternToolsPanel is the same instance
    /// as the panel being refreshed.
    /// </summary>
    private DoorSignPatternToolsViewModel? _penPatternTools;
    private TemplateSettingsViewModel? _penPatternToolsPanel;
    // 笔筒面板的说明板块：肋条、银字目标面、图案、口型与字体资源，按每次试算结果刷新。
    private void RefreshPenHolderLookBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PenHolderModel model,
        CadPartSetTemplateInstance? shown)
    {
        // Null when no result is shown, and then every measured line below is left out.
        IReadOnlyDictionary<string, double>? measured = shown?.Measurements;

        // ---------- 肋条：取实际生成的数量与等效间距 ----------
        var ribs = PenBlock("ribs-note");
        // The ribs block exists only for the "ribs" surface; for any other surface it is removed
        // by setting it to null.
        if (PenHolderParameterResolver.E(values, "surf") == "ribs")
        {
            var ribLines = new List<DeskPlateLine>();
            // "ribs.count" decides whether the actual line appears; runs and pitch then fall back
            // to 0 through GetValueOrDefault, and a missing gap shows a dash.
            if (measured is not null && measured.TryGetValue("ribs.count", out double count))
            {
                ribLines.Add(new DeskPlateLine(
                    CadTexts.Format("PenHolder.Panel.Ribs.Actual", shown!.ResultVersion),
                    CadTexts.Format("PenHolder.Panel.Ribs.ActualValue",
                        PenHolderParameterResolver.F(count),
                        PenHolderParameterResolver.F(measured.GetValueOrDefault("ribs.runs")),
                        PenMm(measured.GetValueOrDefault("ribs.pitch")),
                        measured.TryGetValue("ribs.gap", out double gap) ? PenMm(gap) : "—"),
                    "Design.PenHolder.Ribs.Actual"));
            }
            // The yield line needs at least one reason code, and each code is looked up as its own
            // localized key and joined with the list separator.
            if (model.Ribs is { Reasons: { Count: > 0 } } ribLayout)
            {
                ribLines.Add(new DeskPlateLine(
                    CadTexts["PenHolder.Panel.Ribs.Yield"],
                    string.Join(CadTexts["Template.Host.ListSeparator"],
                        ribLayout.Reasons.Select(r => CadTexts["PenHolder.Panel.Ribs.Reason." + r])),
                    "Design.PenHolder.Ribs.Yield"));
            }
            ribs.Lines = ribLines;
            ribs.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["PenHolder.Panel.Ribs.Rule"], "Design.PenHolder.Ribs.Rule") };
            vm.SetBlock("ribs-note", ribs);
        }
        else
        {
            vm.SetBlock("ribs-note", null);
        }

        // ---------- 银字的目标面 ----------
        var targets = PenHolderParameterResolver.Targets(values);
        // The current target is used for the chip selection, the figure lookup and the pattern
        // tools further down.
        string current = _penTarget ?? targets[0].Item1;
        var targetBlock = PenBlock("label-target");
        // Each chip carries a command that selects its target, and only the chip equal to current
        // is marked selected.
        targetBlock.Chips = targets.Select(t => new DeskPlateChip(PenHolderTargetName(t.Item1),
                PenLabelSummary(values, t.Item1), "Design.PenHolder.Target." + t.Item1,
                new RelayCommand(() => SelectPenHolderTarget(t.Item1)), t.Item1 == current))
            .ToArray();
        targetBlock.Lines = targets.Select(t => new DeskPlateLine(PenHolderTargetName(t.Item1),
            PenLabelSummary(values, t.Item1), "Design.PenHolder.TargetSummary." + t.Item1)).ToArray();
        // The pattern "is circle or ellipse" binds tighter than &&, so the pad rule applies only
        // to structure S01 with a circle or ellipse shape; every other case gets the face rule.
        targetBlock.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts[model.Structure == "S01" && model.Shape is "circle" or "ellipse"
                ? "PenHolder.Panel.Target.PadRule" : "PenHolder.Panel.Target.FaceRule"],
            "Design.PenHolder.Target.Rule") };
        vm.SetBlock("label-target", targetBlock);

        // ---------- 目标面：银字几何与实际落位 ----------
        var figure = PenBlock("label-figure");
        // With no label area for the current target, there is no area line and no figure.
        var area = model.Labels.FirstOrDefault(a => a.Target == current);
        var figureLines = new List<DeskPlateLine>();
        if (area is not null)
        {
            figureLines.Add(new DeskPlateLine(CadTexts["PenHolder.Panel.Label.Area"],
                CadTexts.Format("PenHolder.Panel.Label.AreaValue", PenMm(area.Width), PenMm(area.Height)),
                "Design.PenHolder.Label.Area"));
        }
        // Keys for the measurements are built from this prefix, e.g. target "column" reads
        // "label.column.th", "label.column.u0" and so on.
        string prefix = "label." + current + ".";
        // Thickness gates the actual line, and the width shown is u1 minus u0, e.g. u0 = 5 and u1
        // = 37 gives 32.
        if (measured is not null && measured.TryGetValue(prefix + "th", out double thickness))
        {
            figureLines.Add(new DeskPlateLine(CadTexts.Format("PenHolder.Panel.Label.Actual", shown!.ResultVersion),
                CadTexts.Format("PenHolder.Panel.Label.ActualValue",
                    PenMm(thickness), PenMm(measured[prefix + "u1"] - measured[prefix + "u0"]),
                    PenHolderParameterResolver.F(measured.GetValueOrDefault(prefix + "rel"))),
                "Design.PenHolder.Label.Actual"));
            // Pad lines appear only when the result measured a pad width, and they then also read
            // pad.h and pad.edge.
            if (measured.TryGetValue(prefix + "pad.w", out double padW))
            {
                figureLines.Add(new DeskPlateLine(CadTexts["PenHolder.Panel.Label.Pad"],
                    CadTexts.Format("PenHolder.Panel.Label.PadValue",
                        PenMm(padW), PenMm(measured[prefix + "pad.h"]), PenMm(measured[prefix + "pad.edge"])),
                    "Design.PenHolder.Label.Pad"));
            }
        }
        figure.Lines = figureLines;
        // Drawing the figure needs both the label area and the model outline; otherwise all three
        // figure properties are cleared so an earlier figure does not stay on screen.
        if (area is not null && model.Outline is not null)
        {
            figure.Figure = PenLabelFigure(model, area, measured, prefix, out var accent);
            figure.FigureAccent = accent;
            figure.FigureCaption = CadTexts["PenHolder.Panel.Label.Caption"];
        }
        else
        {
            figure.Figure = null;
            figure.FigureAccent = null;
            figure.FigureCaption = "";
        }
        // The notice switches between the label rule and the "off" text, depending on whether
        // labels are enabled on the current target.
        figure.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts[PenHolderParameterResolver.LabelOn(values, current)
                ? "PenHolder.Panel.Label.Rule" : "PenHolder.Panel.Label.Off"],
            "Design.PenHolder.Label.Rule") };
        vm.SetBlock("label-figure", figure);

        // ---------- 银字图案：门牌同款图案工具（收藏与图标预览） ----------
        if (PenHolderParameterResolver.E(values, PenHolderTemplateDefinition.LabelId(current, "mode")) is "pat" or "textpat")
        {
            // The tools are reused for the same panel instance, so search and filter state survive
            // each refresh.
            var patternTools = PenHolderPatternTools(vm);
            patternTools.Caption = CadTexts["PenHolder.Panel.PatternCaption"];
            // A favorite action is added only when FavoritePatternAction returns one; when no
            // pattern is selected, "none" is passed.
            patternTools.Actions = FavoritePatternAction("Design.PenHolder", current,
                vm.Fields[PenHolderTemplateDefinition.LabelId(current, "pat")].Parameter.SelectedOption ?? "none")
                is { } favAction ? [favAction] : Array.Empty<DeskPlateAction>();
            RefreshPenHolderPatternOptions(vm, PenHolderTemplateDefinition.LabelId(current, "pat"));
            vm.SetBlock("pattern-tools", patternTools);
        }
        else
        {
            vm.SetBlock("pattern-tools", null);
        }

        // ---------- 笔筒口型断面 ----------
        var rim = PenBlock("rim-figure");
        // For a round rim the section is built from rimK and Tw/2 + rimK, e.g. Tw = 3 and rimK =
        // 1.5 give 3; any other rim choice passes null.
        rim.Figure = PenRimFigure(model.Tw,
            PenHolderParameterResolver.E(values, "rim") == "round"
                ? new PenHolderRim(PenHolderParameterResolver.N(values, "rimK"),
                    model.Tw / 2 + PenHolderParameterResolver.N(values, "rimK")) : null,
            out var rimAccent);
        rim.FigureAccent = rimAccent;
        rim.FigureCaption = CadTexts["PenHolder.Panel.Rim.Caption"];
        // The section line comes from the evaluated model's rim, not from the raw values, so it is
        // absent when the model has no rim.
        rim.Lines = model.Rim is null ? Array.Empty<DeskPlateLine>() : new[]
        {
            new DeskPlateLine(CadTexts["PenHolder.Panel.Rim.Section"],
                CadTexts.Format("PenHolder.Panel.Rim.SectionValue",
                    PenHolderParameterResolver.F(model.Rim.K), PenMm(model.Rim.Rb)),
                "Design.PenHolder.Rim.Section"),
        };
        // The notice text key is chosen by the raw rim choice value.
        rim.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["PenHolder.Panel.Choice.rim." + PenHolderParameterResolver.E(values, "rim")],
            "Design.PenHolder.Rim.Rule") };
        vm.SetBlock("rim-figure", rim);

        // ---------- 本次用到的字体资源 ----------
        var resources = PenBlock("resources");
        // There is one line per required text slot, labelled by the target that owns the text; a
        // font id without a loaded face shows the Missing text.
        var slots = PenHolderParameterResolver.RequiredTextSlots(values);
        // When no slot needs a font, the concatenation adds a single "not needed" line, so the
        // block is never empty.
        resources.Lines = slots
            .Select(slot =>
            {
                string label = CadTexts.Format("PenHolder.Panel.Resource.Font",
                    PenHolderTargetName(TargetOf(slot.TextId)));
                var face = _penFaces.GetValueOrDefault(slot.FontId);
                return new DeskPlateLine(label,
                    face?.DisplayName ?? CadTexts["PenHolder.Panel.Resource.Missing"],
                    "Design.PenHolder.Resource." + TargetOf(slot.TextId));
            })
            .Concat(slots.Count == 0
                ? [new DeskPlateLine(CadTexts["PenHolder.Panel.Resource.Fonts"],
                    CadTexts["PenHolder.Panel.Resource.NotNeeded"], "Design.PenHolder.Resource.None")]
                : Array.Empty<DeskPlateLine>())
            .ToArray();
        resources.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["PenHolder.Panel.Resource.Rule"], "Design.PenHolder.Resource.Rule") };
        vm.SetBlock("resources", resources);
    }
    // 某个目标面当前的银字方式摘要：方式、文字与图案。
    private string PenLabelSummary(IReadOnlyDictionary<string, TemplateParameterValue> values, string target)
    {
        // Mode "none" returns the none text at once, without mode, text or pattern parts.
        string mode = PenHolderParameterResolver.E(values, PenHolderTemplateDefinition.LabelId(target, "mode"));
        if (mode == "none")
        {
            return CadTexts["PenHolder.Panel.Label.None"];
        }
        // Parts are joined with spaces, e.g. "textpat" gives the mode name, then the text, then
        // the pattern label.
        var parts = new List<string> { PenHolderChoiceName(PenHolderTemplateDefinition.LabelId(target, "mode"), mode) };
        if (mode is "text" or "textpat")
        {
            parts.Add(CadTexts.Format("PenHolder.Panel.Label.Text",
                PenHolderParameterResolver.T(values, PenHolderTemplateDefinition.LabelId(target, "text"))));
        }
        if (mode is "pat" or "textpat")
        {
            parts.Add(TemplateGraphicText.PatternLabel(
                PenHolderParameterResolver.E(values, PenHolderTemplateDefinition.LabelId(target, "pat"))));
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// 笔筒面板共用一套图案搜索/收藏状态；面板实例变化时重建，
    /// 筛选变化时刷新当前面的图案选项。
    /// </summary>
    private DoorSignPatternToolsViewModel PenHolderPatternTools(TemplateSettingsViewModel vm)
    {
        // A different panel instance drops the cached tools, so a new instance is built below for
        // the current panel.
        if (!ReferenceEquals(_penPatternToolsPanel, vm))
        {
            _penPatternTools = null;
            _penPatternToolsPanel = vm;
        }
        if (_penPatternTools is null)
        {
            _penPatternTools = new DoorSignPatternToolsViewModel("label", "Design.PenHolder")
            {
                Favorites = TemplateFavorites,
            };
            // The handler is attached once per tools instance, and it reads _penPanel and
            // _penTarget at event time, not at creation.
            _penPatternTools.FilterChanged += (_, _) =>
            {
                if (_penPanel is { } panel && _penTarget is { } target)
                    RefreshPenHolderPatternOptions(panel, PenHolderTemplateDefinition.LabelId(target, "pat"));
            };
        }
        return _penPatternTools;
    }

    /// <summary>收藏列表变化后只刷新图案工具与其筛选后的图案集合。</summary>
    private void RefreshPenHolderFavoritePatterns()
    {
        // This refreshes only when the cached tools belong to the current panel and a target is
        // selected; otherwise it returns without change.
        if (_penPanel is not { } vm
            || !ReferenceEquals(_penPatternToolsPanel, vm)
            || _penPatternTools is null
            || _penTarget is not { } target)
            return;
        string id = PenHolderTemplateDefinition.LabelId(target, "pat");
        _penPatternTools.Actions = FavoritePatternAction("Design.PenHolder", target,
            vm.Fields[id].Parameter.SelectedOption ?? "none") is { } favAction ? [favAction] : Array.Empty<DeskPlateAction>();
        RefreshPenHolderPatternOptions(vm, id);
    }

    /// <summary>银字图案选项：缩略图取自图案自身，搜索与收藏沿用门牌图案工具。</summary>
    private void RefreshPenHolderPatternOptions(TemplateSettingsViewModel vm, string slot)
    {
        // The indexer requires the panel to have a field for this slot id.
        var field = vm.Fields[slot];
        var tools = PenHolderPatternTools(vm);
        string current = field.Parameter.SelectedOption ?? "none";
        List<TemplateSettingsGraphicOption> options = [];
        int filtered = 0;
        string? firstHiddenLabel = null;
        // "none" always comes first, followed by the pattern ids in the order the tools give.
        foreach (string option in new[] { "none" }
                     .Concat(tools.OrderPatterns(PenHolderTemplateDefinition.PatternIds)))
        {
            // Patterns the library reports as unavailable are dropped even if they are the current
            // selection.
            if (option != "none" && !NameplatePatternLibrary.IsAvailable(option))
            {
                // 图案库中不可用的图案不再列出。
                continue;
            }
            // An option outside the filter is still kept when it is the current selection, so the
            // chosen value stays visible in the grid.
            bool show = tools.Matches(option, false, null);
            if (option != current && !show) continue;
            Avalonia.Media.Geometry? thumbnail = null;
            // A pattern whose data throws InvalidDataException stays in the list without a
            // thumbnail.
            try
            {
                if (option != "none")
                {
                    thumbnail = NameplatePatternLibrary.Thumbnail(NameplatePatternLibrary.Load(option));
                }
            }
            catch (InvalidDataException)
            {
            }
            string label = TemplateGraphicText.PatternLabel(option);
            // Only visible patterns are counted; given the skip above, a hidden label can only
            // belong to the current selection.
            if (option != "none" && show)
            {
                filtered++;
            }
            else if (option != "none")
            {
                firstHiddenLabel ??= label;
            }
            options.Add(new TemplateSettingsGraphicOption(option, label, thumbnail, field.AutomationId + "." + option)
            {
                IsSolid = true,
            });
        }
        field.RefreshGraphicOptions(options);
        field.RefreshResources();
        // The visible count and hidden label let the tools word their empty-result text.
        tools.UpdateEmptyText(filtered, firstHiddenLabel);
    }

    /// <summary>
    /// 银字方式、结构形状、口型与表面等图形选项沿用门牌同款的图标网格：每个选项同时给出
    /// 缩略图与名称。
    /// </summary>
    private void FillPenHolderChoices(TemplateSettingsViewModel vm)
    {
        // Only graphic fields get icon options; other fields are left unchanged.
        foreach (var field in vm.Fields.Values.Where(f => f.IsGraphic))
        {
            string id = field.Parameter.Id;
            if (id.EndsWith(".pat", StringComparison.Ordinal))
            {
                // 图案种类需要按可用性和搜索状态做运行时过滤，交给门牌同款图案工具刷新。
                RefreshPenHolderPatternOptions(vm, id);
                continue;
            }
            // Single requires exactly one definition parameter with this id; its allowed values
            // give the options in definition order.
            var values = PenHolderTemplateDefinition.Definition.Parameters
                .Single(p => p.Id == id).AllowedValues;
            // Ids without a thumbnail builder give a null outline, and those options show a name
            // with no icon.
            field.GraphicOptions = values
                .Select(v => new TemplateSettingsGraphicOption(v,
                    CadTexts["PenHolder.Panel.Choice." + id + "." + v],
                    id switch
                    {
                        "str" => PenStructureThumbnail(v),
                        "label.hybrid.pad.shape" => PenShapeThumbnail(v),
                        "label.column.pad.shape" => PenShapeThumbnail(v),
                        "label.hybrid.pad.style" => PenBasisThumbnail(v),
                        "label.column.pad.style" => PenBasisThumbnail(v),
                        "rim" => PenRimThumbnail(v),
                        "surf" => PenSurfaceThumbnail(v),
                        _ => null,
                    } is { } loops ? NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(v, 1, loops, "")) : null,
                    field.AutomationId + "." + v)
                    { IsSolid = true })
                .ToArray();
            // Resources are refreshed after the options are replaced, matching the order used in
            // the pattern refresh.
            field.RefreshResources();
        }
    }
    // 笔筒结构与基座形状的缩略图：由施工模型投出平面轮廓。
    private static System.Numerics.Vector2[] PenV(IEnumerable<CadVector2> ring)
        => ring.Select(p => new System.Numerics.Vector2((float)p.X, (float)p.Y)).ToArray();

    /// <summary>
    /// Structures S01 to S03 map to presets F07-A to F07-C, and any other value falls back to
    /// F07-D; the united cell polygons are cut out of outline ring 0.
    /// </summary>
    private static CadVector2[][] PenStructureThumbnail(string structure)
    {
        var model = PenHolderParameterResolver.Evaluate(
            PenHolderTemplateDefinition.CreatePreset(structure == "S01" ? "F07-A"
                : structure == "S02" ? "F07-B" : structure == "S03" ? "F07-C" : "F07-D"));
        // A preset model without an outline yields an empty thumbnail.
        if (model.Outline is null) return [];
        var cells = NameplatePlanarGeometry.Union(model.Cells.Select(c => PenV(c.Polygon)));
        return NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Difference(
            [PenV(model.Outline.Ring(0))], cells));
    }

    /// <summary>
    /// Hex is sized only by a radius of 40, with zero width and depth; unknown shapes use the 48 by
    /// 42 default.
    /// </summary>
    private static CadVector2[][] PenShapeThumbnail(string shape)
    {
        var (width, depth, radius) = shape switch
        {
            "circle" => (42d, 42d, 0d),
            "hex" => (0d, 0d, 40d),
            "ellipse" => (56d, 38d, 0d),
            _ => (48d, 42d, 0d),
        };
        // The thumbnail is the band between outline rings 0 and 4.
        var outline = DeskTrayOutline.Create(shape, width, depth, radius, 8, 0, 4, 3, out _);
        return NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Difference(
            [PenV(outline.Ring(0))], [PenV(outline.Ring(4))]));
    }

    /// <summary>矩形底板缩略图里的标识依附方式示意。</summary>
    private static CadVector2[][] PenBasisThumbnail(string basis)
    {
        // The plate is the same band shape drawn on a 48 by 32 "rrect" outline.
        var outline = DeskTrayOutline.Create("rrect", 48, 32, 0, 8, 0, 4, 3, out _);
        var plate = NameplatePlanarGeometry.Difference([PenV(outline.Ring(0))], [PenV(outline.Ring(4))]);
        // Any basis other than "inner" adds a thin frame, a 54 by 38 rounded rectangle minus 52 by
        // 36; "inner" adds ring 8 of the outline instead.
        return NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Union(basis != "inner"
            ? [.. plate, .. NameplatePlanarGeometry.Difference(
                NameplatePlanarGeometry.Shape("rounded-rectangle", 54, 38, 0, 3),
                NameplatePlanarGeometry.Shape("rounded-rectangle", 52, 36, 0, 3))]
            : [.. plate, PenV(outline.Ring(8))]));
    }
    // 表面缩略图：外框描边，选肋条时叠加竖肋。
    private static CadVector2[][] PenSurfaceThumbnail(string surface)
    {
        // The first entry is the inner box, and the union below skips it, so only ribs are merged
        // with the frame.
        List<System.Numerics.Vector2[]> ribs = [BoxRect(-16, 0, 16, 40)];
        if (surface == "ribs")
        {
            // i from -2 to 2 gives five ribs 2 wide, centred at x = -12, -6, 0, 6 and 12, each
            // spanning y 3 to 37.
            for (int i = -2; i <= 2; i++)
                ribs.Add(BoxRect(i * 6 - 1, 3, i * 6 + 1, 37));
        }
        // The outside is a 36 by 44 box minus the 32 by 40 inner box, which leaves a frame 2 units
        // wide.
        var outside = NameplatePlanarGeometry.Difference(
            [BoxRect(-18, -2, 18, 42)], [BoxRect(-16, 0, 16, 40)]);
        return NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Union(
            [.. outside, .. ribs.Skip(1)]));
    }
}
