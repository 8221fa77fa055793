/*
 * Builds the read-only readout blocks for the flower-frog template's shape and mount pages and
 * stores each one in the settings view model under a string key. Each refresh method derives one
 * source notice for its page and appends it to every block's notices. Rows are filled only from
 * the source model's data, so a null source leaves each block with its rule notice and the mode
 * notice. The hole selector and the path progress control are kept in fields and reused across
 * refreshes. The stored progress value drives the path label, the progress display and which path
 * action is highlighted.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Created lazily the first time a path block is shown and reused after that; its change
    /// callback is SetFlowerFrogProgress.
    /// </summary>
    private DeskPlateProgress? _ffgPathProgress;

    /// <summary>
    /// Created once by FlowerFrogHoleSelector and refilled with fresh options on every mount
    /// refresh.
    /// </summary>
    private DeskPlateSelector? _ffgHoleSelector;
    /// <summary>
    /// Path progress read by the path block for the current-position row, the progress label and
    /// the highlighted action.
    /// </summary>
    private int _ffgProgress;

    // FFG 形状页：风格说明 + 孔读数 + 环读数。
    private void RefreshFlowerFrogShapeBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values, FlowerFrogModel? current,
        bool pending, FlowerFrogModel? source, CadPartSetTemplateInstance shown)
    {
        // The resolved style is appended to the text key, so each style needs its own StyleRule
        // entry in CadTexts.
        var style = FlowerFrogParameterResolver.Style(values);
        // This block has no rows, only the style rule and the general rule notices.
        vm.SetBlock("style-note", FfgReadout("style-note", [], [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["FlowerFrog.Panel.StyleRule." + style], "Design.FlowerFrog.Note.style"),
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["FlowerFrog.Panel.RealRule"], "Design.FlowerFrog.Note.real"),
        ]));
        // Computed once with page "shape" and shared by the holes and ring blocks; a null result
        // adds no notice.
        var sourceNotice = FlowerFrogSourceNotice(current, pending, source, shown, "shape");
        DeskPlateNotice[] modeNotices = sourceNotice is null ? [] : [sourceNotice];

        // ── holes ──
        var vaseRows = new List<DeskPlateLine>();
        // Rows come from the source model, not the current one, so they describe whichever model
        // the notice refers to.
        var plateV = source?.Plate;
        if (plateV is not null)
        {
            // At most 12 hole ids are joined with the separator text, and the "More" suffix is
            // added only past 12; for example, 15 holes list 12 ids plus the suffix, while the
            // count still reads 15.
            vaseRows.Add(new DeskPlateLine(CadTexts["FlowerFrog.Holes.Count"], CadTexts.Format(
                "FlowerFrog.Holes.CountValue", plateV.Holes.Count, string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],
                    plateV.Holes.Take(12).Select(h => h.Id)) + (plateV.Holes.Count > 12 ? CadTexts["FlowerFrog.Holes.More"] : "")), "Design.FlowerFrog.Holes.Count"));
            // For each check kind, the check with the smallest gap is reported; MinBy yields null
            // when there are no checks of that kind, so that kind gets no row.
            foreach (var kind in new[] { "web", "edge", "ring" })
            {
                var worst = source!.HoleChecks.Where(c => c.Kind == kind).MinBy(c => c.Gap);
                if (worst is not null)
                    vaseRows.Add(new DeskPlateLine(CadTexts["FlowerFrog.Holes.Min." + kind], CadTexts.Format(
                        worst.B is null ? "FlowerFrog.Holes.MinOne" : "FlowerFrog.Holes.MinPair",
                        FgMm4(worst.Gap), worst.A, worst.B ?? ""), "Design.FlowerFrog.Holes.Min." + kind));
            }
            if (plateV.ChamferOn)
            {
                // The chamfer line uses only the first hole: D is the inner diameter and D + 2 ×
                // Ch the outer, so D 6 and Ch 0.5 give 7. With no holes, no line is added.
                var first = plateV.Holes.FirstOrDefault();
                if (first is not null)
                    vaseRows.Add(new DeskPlateLine(CadTexts["FlowerFrog.Holes.Chamfer"], CadTexts.Format(
                        "FlowerFrog.Holes.ChamferValue",
                        FgMm(first.D), FgMm(first.D + 2 * plateV.Ch), FgMm3(plateV.Ch)), "Design.FlowerFrog.Holes.Chamfer"));
            }
            // Adds the status detail for the "holes" layer.
            if (source!.Status is { } sv)
                vaseRows.Add(new DeskPlateLine(UiTexts["FlowerFrog.Arg.layer.holes"], FlowerFrogStatusDetail(sv, "holes"), "Design.FlowerFrog.Holes.Status"));
        }
        vm.SetBlock("holes-readout", FfgReadout("holes-readout", vaseRows, [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["FlowerFrog.Holes.Rule"], "Design.FlowerFrog.Holes.Rule"),
            .. modeNotices,
        ]));

        // ── ring ──
        var beadRows = new List<DeskPlateLine>();
        var plateB = source?.Plate;
        if (plateB is not null)
        {
            // A disabled ring gets a single state line; otherwise the shape line and, if known,
            // the inside measure are shown.
            if (!plateB.RingOn)
                beadRows.Add(new DeskPlateLine(CadTexts["FlowerFrog.Ring.State"], CadTexts["FlowerFrog.Ring.Off"], "Design.FlowerFrog.Ring.State"));
            else
            {
                // The square or round flag only picks the format key; both get the same three
                // values, GD, Gw and Gh.
                beadRows.Add(new DeskPlateLine(CadTexts["FlowerFrog.Ring.Shape"], CadTexts.Format(
                    plateB.Square ? "FlowerFrog.Ring.ShapeSquare" : "FlowerFrog.Ring.ShapeRound",
                    FgMm(plateB.GD), FgMm(plateB.Gw), FgMm(plateB.Gh)), "Design.FlowerFrog.Ring.Shape"));
                if (plateB.RingInside is { } inside)
                    beadRows.Add(new DeskPlateLine(CadTexts["FlowerFrog.Ring.Inside"], FgMm4(inside), "Design.FlowerFrog.Ring.Inside"));
            }
            if (source!.Status is { } sb)
                beadRows.Add(new DeskPlateLine(UiTexts["FlowerFrog.Arg.layer.fit"], FlowerFrogStatusDetail(sb, "fit"), "Design.FlowerFrog.Ring.Status"));
        }
        vm.SetBlock("ring-readout", FfgReadout("ring-readout", beadRows, [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["FlowerFrog.Ring.Rule"], "Design.FlowerFrog.Ring.Rule"),
            .. modeNotices,
        ]));
    }

    // FFG 安装页：瓶参考 + 插针 + 障碍盒 + 路径块。
    private void RefreshFlowerFrogMountBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values, FlowerFrogModel? current,
        bool pending, FlowerFrogModel? source, CadPartSetTemplateInstance shown)
    {
        // Computed with page "mount" and appended to all four mount blocks.
        var sourceNotice = FlowerFrogSourceNotice(current, pending, source, shown, "mount");
        DeskPlateNotice[] modeNotices = sourceNotice is null ? [] : [sourceNotice];
        var refV = new List<DeskPlateLine>();
        if (source?.References?.Vase is { } v)
        {
            // When the vase reference is in use, the chosen source name is shown; otherwise the
            // vase not-used text is shown.
            refV.Add(new DeskPlateLine(CadTexts["FlowerFrog.Ref.Use"], v.Use ? FlowerFrogChoiceName("v.src", v.Source) : CadTexts["FlowerFrog.Ref.NotUsed.vase"], "Design.FlowerFrog.Vase.Use"));
            // The gap row is skipped when the gap is infinite or NaN; the basis is turned into a
            // phrase key before being rendered as text.
            if (source!.Fit is { } gFit && double.IsFinite(gFit.Gap))
                refV.Add(new DeskPlateLine(CadTexts["FlowerFrog.Vase.Gap"], CadTexts.Format("FlowerFrog.Vase.GapValue",
                    FgMm4(gFit.Gap), FlowerFrogArgumentText(FlowerFrogParameterResolver.Phrase("basis." + gFit.Basis))), "Design.FlowerFrog.Vase.Gap"));
            // The support row needs a positive width; zero or negative widths are left out.
            if (source.Support is { } gSup && gSup.Width > 0)
                refV.Add(new DeskPlateLine(CadTexts["FlowerFrog.Vase.Support"], CadTexts.Format(
                    "FlowerFrog.Vase.SupportValue", FgMm4(gSup.Width), FgMm4(gSup.Wall)), "Design.FlowerFrog.Vase.Support"));
            // One status gives two rows, one for the support layer and one for the fit layer.
            if (source.Status is { } sv2)
            {
                refV.Add(new DeskPlateLine(UiTexts["FlowerFrog.Arg.layer.support"], FlowerFrogStatusDetail(sv2, "support"), "Design.FlowerFrog.Vase.SupportStatus"));
                refV.Add(new DeskPlateLine(UiTexts["FlowerFrog.Arg.layer.fit"], FlowerFrogStatusDetail(sv2, "fit"), "Design.FlowerFrog.Vase.FitStatus"));
            }
        }
        var vaseRef = FfgReadout("vase-readout", refV, [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["FlowerFrog.Vase.Rule"], "Design.FlowerFrog.Vase.Rule"),
            .. modeNotices,
        ]);
        // The suggest command exists only when an edit state is present with exactly zero draft
        // errors, v.use is true and the v source resolves; if _ffgEdit is null, the null-lifted
        // comparison is false. Otherwise the action carries a null command with the disabled text.
        vaseRef.Actions = [new DeskPlateAction(
            CadTexts["FlowerFrog.Vase.Suggest"],
            _ffgEdit?.DraftErrors?.Count == 0 && FlowerFrogParameterResolver.B(values, "v.use")
                && FlowerFrogParameterResolver.SourceOk(values, "v")
                ? new AsyncRelayCommand(SuggestFlowerFrogFromVaseAsync) : null,
            "Design.FlowerFrog.Vase.Suggest", "soft", CadTexts["FlowerFrog.Vase.SuggestDisabled"])];
        vm.SetBlock("vase-readout", vaseRef);

        // The stem block is reused and cleared, then every field is set again; the selector is
        // built from the parameter values, so it appears even without a source model.
        var stemRef = FfgBlock("stem-readout");
        FfgClear(stemRef);
        stemRef.Caption = CadTexts["FlowerFrog.Stem.Target"];
        stemRef.Selector = FlowerFrogHoleSelector(values);
        var stemRows = new List<DeskPlateLine>();
        var stemCheckRows = new List<DeskPlateStatusRow>();
        var stemNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["FlowerFrog.Stem.Rule"], "Design.FlowerFrog.Stem.Rule"),
        };
        if (source is not null)
        {
            var st = source.Stem;
            // A lost reference shows a warning with its reason instead of the hole row.
            if (st.ReferenceLost)
                stemNotices.Add(new DeskPlateNotice(PpNoticeKind.Warning, FlowerFrogArgumentText(st.Why), "Design.FlowerFrog.Stem.ReferenceLost"));
            else if (st.Hole is { } sh)
                stemRows.Add(new DeskPlateLine(CadTexts["FlowerFrog.Stem.Hole"], CadTexts.Format(
                    "FlowerFrog.Stem.HoleValue", FlowerFrogArgumentText(FlowerFrogHoles.OptionText(sh)),
                    FgMm(st.Cx), FgMm(st.Cy)), "Design.FlowerFrog.Stem.Hole"));
            // Only the first 8 references get status rows, and each row's id carries its position.
            foreach (var (item, index) in st.Refs.Select((r, i) => (r, i)).Take(8))
                stemCheckRows.Add(new DeskPlateStatusRow(
                    FlowerFrogArgumentText(item.Name),
                    FlowerFrogStemState(item),
                    FlowerFrogStemReading(item),
                    FlowerFrogStemTone(item),
                    "Design.FlowerFrog.Stem.Ref." + index));
            if (source.Status is { } ss)
                stemRows.Add(new DeskPlateLine(UiTexts["FlowerFrog.Arg.layer.stem"], FlowerFrogStatusDetail(ss, "stem"), "Design.FlowerFrog.Stem.Status"));
        }
        stemRef.Lines = stemRows;
        stemRef.Statuses = stemCheckRows;
        // Stem notices come first, then the shared mode notice.
        stemRef.Notices = [.. stemNotices, .. modeNotices];
        vm.SetBlock("stem-readout", stemRef);

        // ── obst 障碍盒参考页：开关 + 盒尺寸 + 间隙 ──
        var obstRef = new List<DeskPlateLine>();
        // An obstacle in use with a box and not flagged bad shows its six extents and E; one in
        // use but bad or boxless shows the bad text; one not in use shows the not-used text.
        if (source?.References?.Obstacle is { } ob)
            obstRef.Add(new DeskPlateLine(CadTexts["FlowerFrog.Obst.Value"],
                ob.Use ? (ob.Box is { } bb && !ob.Bad
                    ? CadTexts.Format("FlowerFrog.Obst.Box", FgMm(bb.X0), FgMm(bb.X1), FgMm(bb.Y0),
                        FgMm(bb.Y1), FgMm(bb.Z0), FgMm(bb.Z1), FgMm4(ob.E))
                    : CadTexts["FlowerFrog.Obst.Bad"])
                : CadTexts["FlowerFrog.Ref.NotUsed.obst"], "Design.FlowerFrog.Obst.Value"));
        vm.SetBlock("obst-readout", FfgReadout("obst-readout", obstRef, [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["FlowerFrog.Obst.Rule"], "Design.FlowerFrog.Obst.Rule"),
            .. modeNotices,
        ]));

        // ── 路径块：进度滑条 + 读数 ──
        var pathBlock = FfgBlock("path-readout");
        FfgClear(pathBlock);
        var pathNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["FlowerFrog.Path.Rule"], "Design.FlowerFrog.Path.Rule"),
        };
        // A path gives the full block with rows, actions, progress and figure; without a path,
        // only the path status row is shown, if there is one.
        if (source?.Path is { } pathView)
        {
            // Non-null here, because the pattern matched source.Path.
            var pm = source!;
            pathBlock.Caption = FlowerFrogArgumentText(pm.PathView.Hint);
            var pathRows = new List<DeskPlateLine>
            {
                new(CadTexts["FlowerFrog.Path.Current"], FlowerFrogPathLabel(pm, _ffgProgress), "Design.FlowerFrog.Path.Current"),
            };
            // One row per path kind, taken from the second item of that kind's Procs entry; a kind
            // missing from Procs would throw.
            foreach (var kind in TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogPaths.Kinds)
                pathRows.Add(new DeskPlateLine(UiTexts[FlowerFrogArgKey("proc." + kind)], FlowerFrogArgumentText(pm.PathView.Procs[kind].Item2), "Design.FlowerFrog.Path.Kind." + kind));
            if (pm.PathView.Limit.Length > 0)
                pathRows.Add(new DeskPlateLine(CadTexts["FlowerFrog.Path.Limit"], FlowerFrogArgumentText(pm.PathView.Limit), "Design.FlowerFrog.Path.Limit"));
            if (pm.Status is { } sp)
                pathRows.Add(new DeskPlateLine(UiTexts["FlowerFrog.Arg.layer.path"], FlowerFrogStatusDetail(sp, "path"), "Design.FlowerFrog.Path.Status"));
            pathBlock.Lines = pathRows;
            // Each action's progress is rounded to an int with Math.Round, using banker's
            // rounding, so 2.5 becomes 2. That int is both the label value and the progress the
            // command sets. An action is "soft" only in path view mode when it matches the stored
            // progress.
            pathBlock.Actions = [.. TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogPaths.Actions
                .Select(a => ((string Kind, int Progress))(a.Item1, (int)Math.Round(a.Item2)))
                .Select(a => new DeskPlateAction(CadTexts.Format("FlowerFrog.Action.Label",
                        UiTexts[FlowerFrogArgKey("action." + a.Kind)], a.Progress),
                    new RelayCommand(() => SetFlowerFrogProgress(a.Progress)),
                    "Design.FlowerFrog.Action." + a.Kind,
                    _ffgViewMode == "path" && _ffgProgress == a.Progress ? "soft" : "ghost"))];
            // The same control is reused; Show pushes the stored progress and a label with its
            // phase text.
            var progress = _ffgPathProgress ??= new DeskPlateProgress("Design.FlowerFrog.Path.Progress", SetFlowerFrogProgress);
            progress.Show(_ffgProgress, CadTexts.Format("FlowerFrog.Path.ProgressLabel",
                _ffgProgress, FlowerFrogPhaseText(pm, _ffgProgress)));
            pathBlock.Progress = progress;
            // FlowerFrogPathFigure fills the figure from the model and its path.
            FlowerFrogPathFigure(pm, pathView, pathBlock);
            pathBlock.FigureCaption = CadTexts["FlowerFrog.Path.FigureCaption"];
        }
        else if (source?.Status is { } sp2)
        {
            pathBlock.Lines = [new DeskPlateLine(UiTexts["FlowerFrog.Arg.layer.path"], FlowerFrogStatusDetail(sp2, "path"), "Design.FlowerFrog.Path.Status")];
        }
        pathBlock.Notices = [.. pathNotices, .. modeNotices];
        vm.SetBlock("path-readout", pathBlock);
    }

    /// <summary>
    /// Maps a check state to a text key; any state other than touch, near, clear or hit uses the
    /// unknown key.
    /// </summary>
    private static string FlowerFrogStemState(TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogCheckItem item) =>
        UiTexts[item.State switch { "touch" => "FlowerFrog.Arg.word.touch", "near" => "FlowerFrog.Arg.word.near", "clear" => "FlowerFrog.Arg.pw.ok",
        "hit" => "FlowerFrog.Arg.pw.hit", _ => "FlowerFrog.Arg.pw.unk" }];
    /// <summary>
    /// Hit is danger, touch and near are warning, clear is success, and anything else is notice.
    /// </summary>
    private static PpSemanticTone FlowerFrogStemTone(TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogCheckItem item) =>
        item.State switch
        {
            "hit" => PpSemanticTone.Danger,
            "touch" or "near" => PpSemanticTone.Warning,
            "clear" => PpSemanticTone.Success,
            _ => PpSemanticTone.Notice,
        };

    /// <summary>
    /// A gap wins and is shown with the state. Without a gap, a non-empty reason is appended to the
    /// state; otherwise the state alone is shown.
    /// </summary>
    private static string FlowerFrogStemReading(TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogCheckItem item)
    {
        var state = FlowerFrogStemState(item);
        if (item.Gap is { } gap) return UiTexts.Format("FlowerFrog.Stem.RefValue", FgMm4(gap), state);
        return string.IsNullOrEmpty(item.Why)
            ? state
            : UiTexts.Format("FlowerFrog.Stem.RefWhy", state, FlowerFrogArgumentText(item.Why));
    }

    private DeskPlateSelector FlowerFrogHoleSelector(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var selector = _ffgHoleSelector ??= new DeskPlateSelector("Design.FlowerFrog.Stem.TargetHole", CadTexts["FlowerFrog.Stem.Target"], SetFlowerFrogTargetHole);
        var selected = FlowerFrogParameterResolver.T(values, "s.hole");
        var holes = FlowerFrogHoles.Build(values);
        var options = holes.Select(h => new DeskPlateSelectorOption(h.Key, FlowerFrogArgumentText(FlowerFrogHoles.OptionText(h)))).ToList();
        // If the stored hole key matches no built hole, including when there are no holes, it is
        // put first as a stale option flagged true, so the current value still appears.
        if (holes.All(h => h.Key != selected))
            options.Insert(0, new DeskPlateSelectorOption(selected, CadTexts.Format("FlowerFrog.Stem.Stale", FlowerFrogArgumentText(FlowerFrogHoles.KeyDescription(selected))), true));
        selector.Show(options, selected, CadTexts["FlowerFrog.Stem.Target"]);
        return selector;
    }
}
