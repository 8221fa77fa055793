/*
 * Builds the emboss tool's process readout and path zoom panels from an evaluation, and loads or
 * clears the tool's SVG sources and trace images. RefreshEmbossToolProcessBlocks clears both
 * blocks and builds chips, lines, actions, notices and a progress slider from the evaluation's
 * relations. When the path has segments, it calls EmbossToolPathFigure and EmbossToolZoomBlock to
 * draw geometry, then hands both blocks to the settings view model. Both figures map path time
 * 0..1 onto x 0..100, so the accent marker comes straight from _emtProgress. EmbossToolZoomOf
 * finds the segment and dominant row under the current progress.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.EmbossTool;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Progress control for the readout block, created lazily on the first refresh that has
    /// relations and reused after that. Because the same instance is shown again each time,
    /// SetEmbossToolProgress stays its single callback.
    /// </summary>
    private DeskPlateProgress? _emtPathProgress;

    /// <summary>
    /// Rebuilds both blocks on every call and always ends by handing "proc-readout" and "path-zoom"
    /// to vm. The zoom block is filled only when relations have segments; otherwise it is handed
    /// over in its cleared state.
    /// </summary>
    private void RefreshEmbossToolProcessBlocks(TemplateSettingsViewModel vm, EmbossToolEvaluation? source)
    {
        DeskPlateBlockViewModel block = EmtBlock("proc-readout");
        // The readout drops its old progress here, so the progress is attached again only in the
        // relations branch. The zoom block keeps its progress.
        EmtClear(block, keepProgress: false);
        DeskPlateBlockViewModel zoom = EmtBlock("path-zoom");
        EmtClear(zoom, keepProgress: true);
        // The rule notice is always present, even when source is null.
        List<DeskPlateNotice> notices = [
            new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Path.Rule"), "Design.EmbossTool.Path.Rule"),
        ];
        if (source is { Relations: { } rel })
        {
            // _emtProgress is a percentage, so 40 reads the path at 0.4.
            EmbossToolPathReading? at = source.PathAt(_emtProgress / 100d);
            EmbossToolBriefText brief = EmbossToolBrief(source, _emtProgress);
            List<DeskPlateChip> chips = [];
            // Only roller specs get the install/spin/roll chips; the chip equal to rel.Process is
            // marked as selected.
            if (source.Spec.IsRoller)
            {
                chips.AddRange(new[] { "install", "spin", "roll" }
                    .Select(p => new DeskPlateChip(EmbossToolProcessName(p), "", $"Design.EmbossTool.Process.{p}", new RelayCommand(() => ChangeEmbossToolProcess(p)), p == rel.Process)));
            }
            var stops = EmbossToolPathStops(rel);
            // Each stop chip jumps the slider to its PercentBasis. A chip shows as selected only
            // in "path" view and only when its phase matches the phase read at the current
            // progress.
            chips.AddRange(stops.Select((s, i) => new DeskPlateChip(EmbossToolPhaseName(s.Phase),
                $"{s.PercentBasis.ToString(CultureInfo.InvariantCulture)}%", $"Design.EmbossTool.Step.{s.Phase}", new RelayCommand(() => SetEmbossToolProgress(s.PercentBasis)), _emtViewMode == "path" && at?.Phase == s.Phase)));
            block.Chips = chips;
            List<DeskPlateLine> lines = [
                new(EmtT("Design.EmbossTool.Path.Overview"), EmbossToolArgumentText(source.ProcText()), "Design.EmbossTool.Path.Overview"),
                new(EmtT("Design.EmbossTool.Path.Current"), brief.Head, "Design.EmbossTool.Path.Current"),
            ];
            if (at is not null)
            {
                // Rows in the Out or Off state are left out of the readout lines.
                lines.AddRange(at.Rows.Where(r => r.State is not (EmbossToolPathState.Out or EmbossToolPathState.Off))
                    .Select(r => new DeskPlateLine(EmbossToolArgumentText(r.Name), EmbossToolRowText(r), $"Design.EmbossTool.Path.Row.{r.Id}")));
                if (at.Away.Count > 0)
                {
                    // Each away entry is worded by priority: no interval first, then hold,
                    // otherwise hit.
                    lines.Add(new(EmtT("Design.EmbossTool.Path.Away"),
                        string.Join(EmtT("Design.EmbossTool.Arg.ListSeparator"), at.Away.Select(a => EmbossToolArgumentText(EmbossToolRelationText.T(a.NoInterval ? "rel.read.away.noIv" : a.Hold ? "rel.read.away.hold" : "rel.read.away.hit", a.Name)))),
                        "Design.EmbossTool.Path.Away"));
                }
                lines.Add(new(EmtT("Design.EmbossTool.Path.Mover"), EmbossToolResolve(EmbossToolParameterResolver.ResourceKey("mover." + at.Phase), EmbossToolParameterResolver.PhaseMover(at.Phase)), "Design.EmbossTool.Path.Mover"));
            }
            if (rel.Process == "roll" && source.Dims is { } d)
            {
                lines.Add(new(EmtT("Design.EmbossTool.Path.Rolling"),
                    EmtF("Design.EmbossTool.Path.RollingValue", EmbossToolParameterResolver.R(d.Rk, 3), EmbossToolParameterResolver.R(d.Ck, 4), EmbossToolParameterResolver.R(d.C0, 3)),
                    "Design.EmbossTool.Path.Rolling"));
            }
            // Distinct non-empty bases in ordinal order of first appearance, so identical basis
            // texts from several rows are listed once.
            string[] bases = [.. rel.Rows.Select(r => r.Basis).Where(b => b.Length > 0).Distinct(StringComparer.Ordinal)];
            if (bases is { Length: > 0 })
            {
                lines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Path.Basis"),
                    string.Join(EmtT("Design.EmbossTool.Arg.ClauseSeparator"), bases.Select(EmbossToolArgumentText)), "Design.EmbossTool.Path.Basis"));
            }
            // The "sp" and "mt" absence codes each add their own line.
            if (rel.Absent.Contains("sp"))
            {
                lines.Add(new(EmtT("Design.EmbossTool.Path.Support"), EmbossToolPhraseText("status.rigid.absent", []), "Design.EmbossTool.Path.Support"));
            }
            if (rel.Absent.Contains("mt"))
            {
                lines.Add(new(EmtT("Design.EmbossTool.Path.Material"), EmbossToolPhraseText("status.press.absent", []), "Design.EmbossTool.Path.Material"));
            }
            block.Lines = lines;
            // The action for the active view mode gets the "soft" style and the other gets
            // "ghost".
            block.Actions = [
                new DeskPlateAction(EmtT("Design.EmbossTool.Path.ShowPath"), new RelayCommand(() => SetEmbossToolViewMode("path")),
                    "Design.EmbossTool.Path.ShowPath", _emtViewMode == "path" ? "soft" : "ghost", ""),
                new DeskPlateAction(EmtT("Design.EmbossTool.Path.ShowUse"), new RelayCommand(() => SetEmbossToolViewMode("use")),
                    "Design.EmbossTool.Path.ShowUse", _emtViewMode == "use" ? "soft" : "ghost", ""),
            ];
            // The ??= keeps one progress instance; Show updates its value and label on each
            // refresh.
            DeskPlateProgress progress = _emtPathProgress ??= new DeskPlateProgress("Design.EmbossTool.Path.Progress", SetEmbossToolProgress);
            progress.Show(_emtProgress, EmtF("Design.EmbossTool.Path.ProgressLabel", _emtProgress));
            block.Progress = progress;
            // Without segments there is nothing to draw or zoom, so a warning built from the
            // readout's null-reading text is added instead.
            if (rel.Segments.Count > 0)
            {
                EmbossToolPathFigure(rel, block);
                EmbossToolZoomBlock(rel, zoom);
                block.FigureCaption = EmtF("Design.EmbossTool.Path.FigureCaption",
                    string.Join(EmtT("Design.EmbossTool.Arg.ListSeparator"), rel.Rows.Select(r => EmbossToolArgumentText(r.Name))));
            }
            else
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, EmbossToolArgumentText(EmbossToolReadout.PathAtText(null, false)), "Design.EmbossTool.Path.Invalid"));
            }
            if (rel.Rows.Any(r => r.NoInterval))
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, EmbossToolArgumentText(EmbossToolRelationText.T("rel.noIv")), "Design.EmbossTool.Path.NoInterval"));
            }
            if (at?.Away is { Count: > 0 })
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, EmtT("Design.EmbossTool.Path.AwayHit"), "Design.EmbossTool.Path.AwayHit"));
            }
        }
        else
        {
            // Without relations no slider is shown. The "None" notice is added only when an
            // evaluation exists but has no relations.
            block.Progress = null;
            if (source is not null)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Path.None"), "Design.EmbossTool.Path.None"));
            }
        }
        // Local notices come first, followed by whatever EmbossToolReadNotices adds.
        block.Notices = [.. notices, .. EmbossToolReadNotices()];
        vm.SetBlock("proc-readout", block);
        vm.SetBlock("path-zoom", zoom);
    }

    /// Obrázek drah jako geometrie, nikoli jako SVG.
    private void EmbossToolPathFigure(EmbossToolRelationResult rel, DeskPlateBlockViewModel block)
    {
        // Ink layers by index: 0 goes to the plain figure, 1 to notice, 2 to warning and 3 to
        // danger, matching the assignments at the end. Bar and class layers must therefore fall in
        // 0..3.
        List<Vector2[]>[] ink = [[], [], [], []];
        List<Vector2[]> muted = [];
        // Each row takes a 3.8-unit band below zero, with at least one band. For 3 rows,
        // stepHeight is -11.4. The segment strip sits above zero, up to 3.8.
        double stepHeight = -Math.Max(1, rel.Rows.Count) * 3.8, stripTop = 3.8;
        foreach ((EmbossToolSegment s, int i) in rel.Segments.Select((s, i) => (s, i)))
        {
            // Even-indexed segments are shaded in the top strip, giving alternating bands.
            if (i % 2 == 0)
            {
                muted.Add(StcRect(s.T0 * 100, 1.04, s.T1 * 100, stripTop));
            }
            if (i > 0)
            {
                // A 0.16-wide divider at each segment start except the first runs from the bottom
                // row to the strip top.
                ink[0].Add(StcRect(s.T0 * 100 - 0.08, stepHeight, s.T0 * 100 + 0.08, stripTop));
            }
        }
        foreach (EmbossToolBar bar in EmbossToolBars(rel))
        {
            // Row index 0 draws at y -3.8, so its bar spans -3.8 to -1.2 and leaves a 1.2 gap
            // before the next band.
            double y = -(bar.Index + 1) * 3.8;
            if (bar.Point)
            {
                // Point bars become hollow markers centred in the bar height. They are lifted to
                // at least layer 1, so they never land in the plain figure.
                ink[Math.Max(bar.Layer, 1)].AddRange(StcHollow(bar.T0 * 100, y + 1.3, 1));
            }
            else if (bar.Layer == 0)
            {
                // Layer 0 spans draw as a thin 0.52-high line inside the bar band rather than a
                // full bar.
                ink[0].Add(StcRect(bar.T0 * 100, y + 1.04, bar.T1 * 100, y + 1.56));
            }
            else
            {
                ink[bar.Layer].Add(StcRect(bar.T0 * 100, y, bar.T1 * 100, y + 2.60));
            }
        }
        (double minX, double minY) = StcFrame([StcRect(-1, stepHeight - 0.6, 101, stripTop + 0.6)]);
        block.Figure = FigureGeometry([.. ink[0]], minX, minY);
        block.FigureMuted = FigureGeometry(muted, minX, minY);
        // A 0.4-wide marker at the progress percentage crosses all rows and the strip.
        block.FigureAccent = FigureGeometry([StcRect(_emtProgress - 0.2, stepHeight - 0.4, _emtProgress + 0.2, stripTop + 0.4)], minX, minY);
        // Empty severity layers produce null instead of empty geometry.
        block.FigureDanger = ink[3].Count > 0 ? FigureGeometry(ink[3], minX, minY) : null;
        block.FigureWarning = ink[2].Count > 0 ? FigureGeometry(ink[2], minX, minY) : null;
        block.FigureNotice = ink[1].Count > 0 ? FigureGeometry(ink[1], minX, minY) : null;
    }

    /// <summary>
    /// Returns null when no segment contains progress/100. Because the first match wins, a value on
    /// a shared boundary belongs to the earlier segment: with segments 0..0.5 and 0.5..1, progress
    /// 50 picks the first. The 1e-12 tolerance absorbs rounding at segment ends.
    /// </summary>
    internal static (EmbossToolSegment Segment, EmbossToolRelationRow RowReading)? EmbossToolZoomOf(EmbossToolRelationResult rel, int progress)
    {
        double s = progress / 100d;
        EmbossToolSegment? segment = rel.Segments.FirstOrDefault(x => s >= x.T0 - 1e-12 && s <= x.T1 + 1e-12);
        if (segment is null)
        {
            return null;
        }
        List<EmbossToolRelationRow> rows = [.. rel.Rows.Where(r => r.Kind != EmbossToolRowKind.Mat && !r.Off)];
        // Among rows that are not the material row (016 EmbossToolReadout's Mat exclusion) and not off, the dominant row is the one whose runs
        // touching this segment have the highest class rank. A row with no touching runs ranks 0.
        // If every row is excluded, it falls back to the first row of all, which may be null.
        EmbossToolRelationRow? dominant = rows.Count > 0
            ? rows.MaxBy(row => row.Runs.Where(r => r.T1 >= segment.T0 && r.T0 <= segment.T1).Select(r => EmbossToolRelationClasses.Rank(r.Class)).DefaultIfEmpty(0).Max())
            : rel.Rows.FirstOrDefault();
        return (segment, dominant);
    }

    private void EmbossToolZoomBlock(EmbossToolRelationResult rel, DeskPlateBlockViewModel block)
    {
        (EmbossToolSegment Segment, EmbossToolRelationRow RowReading) zoom;
        if (EmbossToolZoomOf(rel, _emtProgress) is { } found)
        {
            zoom = found;
        }
        else
        {
            // Only the notices are set before returning; lines and figures keep what the caller's
            // clear left.
            block.Notices = [new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Zoom.None"), "Design.EmbossTool.Zoom.None")];
            return;
        }
        // The floor keeps a zero-length segment from dividing by zero.
        double span = Math.Max(zoom.Segment.T1 - zoom.Segment.T0, 1e-12);

        // Maps path time into the zoomed segment as 0..100; for segment 0.2..0.4, t 0.3 gives 50.
        // Runs reaching past the segment map outside 0..100.
        double X(double t) => (t - zoom.Segment.T0) / span * 100;
        List<Vector2[]>[] ink = [[], [], [], []];
        List<DeskPlateLine> lines = [new(
            EmtT("Design.EmbossTool.Zoom.Segment"),
            EmtF("Design.EmbossTool.Zoom.SegmentValue",
                EmbossToolPhaseName(zoom.Segment.Phase),
                EmbossToolParameterResolver.G(zoom.Segment.T0 * 100),
                EmbossToolParameterResolver.G(zoom.Segment.T1 * 100)),
            "Design.EmbossTool.Zoom.Segment")];
        // The baseline spans the whole segment width.
        ink[0].Add(StcRect(0, 1.2, 100, 1.8));
        if (zoom.RowReading is { } row)
        {
            lines.Add(new(EmtT("Design.EmbossTool.Zoom.Row"), EmbossToolArgumentText(row.Name), "Design.EmbossTool.Zoom.Row"));
            // A NoInterval row contributes no runs, so only its name line and the baseline appear.
            foreach ((EmbossToolRun run, int i) in (row.NoInterval ? [] : row.Runs.Where(r => r.T1 >= zoom.Segment.T0 && r.T0 <= zoom.Segment.T1)).Select((r, i) => (r, i)))
            {
                int layer = EmbossToolClassLayer(run.Class);
                if (run.Point)
                {
                    // Point runs become hollow markers above the bars, at layer 1 or higher.
                    ink[Math.Max(layer, 1)].AddRange(StcHollow(X(run.T0), 4, 0.9));
                }
                else if (layer > 0)
                {
                    // Non-point runs on layer 0 are not drawn here; only coloured layers get bars.
                    ink[layer].Add(StcRect(X(run.T0), 0, X(run.T1), 3));
                }
                // Every overlapping run is drawn, but only the first 12 get a text line. The index
                // in each line's key keeps those keys distinct.
                if (i < 12)
                {
                    lines.Add(new(
                        EmtF(run.Point ? "Design.EmbossTool.Zoom.Point" : "Design.EmbossTool.Zoom.Run", EmbossToolParameterResolver.G(run.T0 * 100), EmbossToolParameterResolver.G(run.T1 * 100)),
                        EmbossToolArgumentText(EmbossToolRelationClasses.Name(run.Class)),
                        $"Design.EmbossTool.Zoom.Run.{i.ToString(CultureInfo.InvariantCulture)}"));
                }
            }
        }
        (double minX, double minY) = StcFrame([StcRect(-1, -1, 101, 5)]);
        // The marker uses the same mapping as the runs, so progress at the segment start sits at x
        // 0.
        double markerX = X(_emtProgress / 100.0);
        block.Figure = FigureGeometry([.. ink[0]], minX, minY);
        block.FigureAccent = FigureGeometry([StcRect(markerX - 0.25, -0.8, markerX + 0.25, 3.8)], minX, minY);
        block.FigureDanger = ink[3].Count > 0 ? FigureGeometry(ink[3], minX, minY) : null;
        block.FigureWarning = ink[2].Count > 0 ? FigureGeometry(ink[2], minX, minY) : null;
        block.FigureNotice = ink[1].Count > 0 ? FigureGeometry(ink[1], minX, minY) : null;
        block.FigureCaption = EmtT("Design.EmbossTool.Zoom.Caption");
        block.Lines = lines;
    }

    internal long EmbossToolDraftGeneration => _emtDraftGeneration;

    internal IReadOnlyDictionary<string, string> EmbossToolSvgSources => _emtSvgSources;

    internal IReadOnlyDictionary<string, byte[]> EmbossToolTraceImages => _emtTraceImages;

    /// <summary>
    /// With keepSession the current dictionaries are kept and merged, and entries with matching ids
    /// are overwritten. Saved outlines are always replaced, and become null when there is no
    /// instance.
    /// </summary>
    private void LoadEmbossToolResources(CadPartSetTemplateInstance? existing, bool keepSession = false)
    {
        if (!keepSession)
        {
            _emtSvgSources.Clear();
            _emtTraceImages.Clear();
        }
        if (existing?.PatternSources is { } sources)
        {
            foreach ((string id, string content) in sources)
            {
                // An SVG source is kept only when its id has the SVG content-id form, its content
                // is non-empty and its recomputed content id equals the id. Any entry failing a
                // check is skipped without notice.
                if (EmbossToolParameterResolver.IsSvgContentId(id)
                    && content is { Length: > 0 }
                    && EmbossToolParameterResolver.SvgContentId(content) == id)
                {
                    _emtSvgSources[id] = content;
                }
            }
        }
        if (existing?.ImageSources is { } images)
        {
            foreach ((string id, byte[] bytes) in images)
            {
                // Images are checked only for id form and non-empty bytes; their content is not
                // hashed against the id.
                if (CookieCutterTraceReference.IsContentId(id) && bytes is { Length: > 0 })
                {
                    _emtTraceImages[id] = bytes;
                }
            }
        }
        SetEmbossToolSavedOutlines(existing?.TextOutlines);
    }

    /// <summary>
    /// Unlike the load path, this also resets outlines and the import state.
    /// </summary>
    private void ClearEmbossToolResources()
    {
        _emtSvgSources.Clear();
        _emtTraceImages.Clear();
        SetEmbossToolSavedOutlines(null);
        ClearEmbossToolImportState();
    }

    /// <summary>
    /// Describes the preview printer by its display name, or an empty name when there is none, and
    /// its build volume size.
    /// </summary>
    private EmbossToolDevice EmbossToolCurrentDevice()
    {
        BuildVolume v = _previewBuildVolume;
        return new(PreviewPrinterDisplayName ?? "", v.Width, v.Depth, v.Height);
    }
}
