/*
 * Fills the Pattern Coaster side-panel blocks (check, section, pose, one record block per evidence
 * kind, and summary) from template values, the resolved model and the shown instance. Each refresh
 * takes a block from PcoBlock, fills its lines, actions, notices and figures, and hands it to the
 * settings view model under the same id. The figures are polygon lists drawn against one shared
 * frame origin, so the main, accent and status layers line up. A background warm-up evaluates a
 * saved instance and skips a repeat request while one with the same key is still running. A small
 * SVG source cache keeps only pattern fragments whose content matches their id.
 */
using System.Numerics;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using TorviNia.AiClient;
using TorviNia.Geometry.Templates.HolidayPendant;
using TorviNia.Geometry.Templates.PatternCoaster;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Pattern Coaster の検証行・断面行・注記・断面名を組み立てる。</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Key of the warm-up that is running, or null when none is. A repeat call with the same key
    /// returns early, and the finishing task clears the key only if no newer key has replaced it.
    /// </summary>
    private string? _pcoWarmKey;
    /// <summary>
    /// Horizontal position of the progress window in the path figure, in the same x units as its
    /// segments (0 to 100).
    /// </summary>
    private int _pcoProgress;

    /// <summary>
    /// Rebuilds the check, section and pose blocks and one record block per evidence kind. source
    /// is the model the readouts describe and shown is the instance whose outputs fill the pose
    /// block; current and pending only feed the stale-source banner.
    /// </summary>
    private void RefreshPatternCoasterCheckBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PatternCoasterModel? current,
        bool pending,
        PatternCoasterModel? source,
        CadPartSetTemplateInstance? shown)
    {
        var staleNote = PatternCoasterSourceNotice(current, pending, source, shown, "check");
        // The stale notice becomes an array of zero or one elements, so it can be spread into the
        // check and section notice lists in every case.
        var banner = staleNote is null ? Array.Empty<DeskPlateNotice>() : new[] { staleNote };
        var sourceRaw = PatternCoasterRawInputs();
        var sourceGeometry = PatternCoasterOfficialGeometry();
        // Evidence per kind is null without a source. It is the model's stored evidence when there
        // are neither raw inputs nor official geometry, and otherwise it is recomputed from the
        // current values.
        var sourceEvidence = PatternCoasterTemplateDefinition.EvidenceKinds.ToDictionary(
            k => k,
            kind => source is null ? null
                : sourceRaw.Count == 0 && sourceGeometry is null
                    ? source.Evidence.GetValueOrDefault(kind)
                    : PatternCoasterParameterResolver.RecordState(
                        values, source.Facts, kind, sourceRaw, sourceGeometry),
            StringComparer.Ordinal);

        // 検証は fig と pose と罫線を持たず、器の可否と式の実行結果だけを行にする。
        var checkBlock = PcoBlock("status-readout");
        PcoClear(checkBlock);
        checkBlock.Lines =
        [
            ..PatternCoasterStatusLines(source, sourceEvidence, "Design.PatternCoaster.Check")
        ];
        // The caption is set only when the source carries a status.
        if (source?.Status is { } checkStatus)
        {
            checkBlock.Caption = PatternCoasterStatusLine(checkStatus);
        }
        checkBlock.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["PatternCoaster.Status.Rule"], "Design.PatternCoaster.Check.Rule"),
            ..banner
        ];
        vm.SetBlock("status-readout", checkBlock);

        // 断面案内は切片高さ（mm）と select の切替名だけを現在値として文に置く。
        var sectionBlock = PcoBlock("section-readout");
        PcoClear(sectionBlock);
        // The section buttons, the note and the figure appear only for a drawable model; otherwise
        // the block keeps just its rule notice and the banner.
        if (source is { Drawable: true } sectionModel)
        {
            var sectionPlanes =
                PatternCoasterGenerator.SectionPlanes(sectionModel);
            // Only the selected plane's button uses "soft", and only while the view mode is
            // "section"; every other button uses "ghost".
            sectionBlock.Actions =
            [
                ..sectionPlanes.Select(p => new DeskPlateAction(
                    CadTexts["PatternCoaster.Section." + p.Id],
                    new RelayCommand(() => SetPatternCoasterSection(p.Id)),
                    "Design.PatternCoaster.Section." + p.Id,
                    p.Id == _pcoSection && _pcoViewMode == "section" ? "soft" : "ghost"))
            ];
            var currentPlane = PatternCoasterCurrentPlane(sectionModel, _pcoSection);
            sectionBlock.Lines =
            [
                new DeskPlateLine(CadTexts["PatternCoaster.Section.Current"],
                    CadTexts.Format("PatternCoaster.Section.Note." + currentPlane.Id,
                        CstMm(currentPlane.At)),
                    "Design.PatternCoaster.Section.Current")
            ];
            // Horizontal planes show the top outline and vertical planes show the slab cut. The
            // out variable declared in the first branch is also assigned by the second, so
            // topAccent is set either way.
            sectionBlock.Figure = currentPlane.Horizontal
                ? PatternCoasterTopFigure(sectionModel, out var topAccent)
                : PatternCoasterSlabFigure(sectionModel, currentPlane, out topAccent);
            sectionBlock.FigureAccent = topAccent;
            sectionBlock.FigureCaption = CadTexts["PatternCoaster.Section.FigureCaption"];
        }
        sectionBlock.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["PatternCoaster.Section.Rule"], "Design.PatternCoaster.Section.Rule"),
            ..banner
        ];
        vm.SetBlock("section-readout", sectionBlock);

        // Only the value "flip" selects the flipped pose rule text; any other value uses the
        // normal rule.
        var pose = TorviNia.Core.Templates.PatternCoasterParameterResolver.E(values, "out.pose") == "flip";
        var poseBlock = PcoBlock("pose-readout");
        PcoClear(poseBlock);
        // Pose lines need a shown instance: one line per output role, plus a device line when the
        // status has an "mfg" entry.
        if (shown is not null)
        {
            var poseLines = new List<DeskPlateLine>();
            foreach (var output in shown.Outputs)
            {
                poseLines.Add(new DeskPlateLine(
                    PatternCoasterRoleName(output.Role, "C"),
                    PatternCoasterPoseText(shown, output),
                    "Design.PatternCoaster.Pose." + output.Role));
            }
            if (source?.Status is { } poseStatus && poseStatus.Has("mfg"))
            {
                poseLines.Add(new DeskPlateLine(
                    UiTexts["PatternCoaster.Arg.lay.mfg"],
                    PatternCoasterStatusDetail(poseStatus, "mfg"),
                    "Design.PatternCoaster.Pose.Device"));
            }
            poseBlock.Lines = poseLines;
        }
        poseBlock.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts[pose ? "PatternCoaster.Pose.RuleFlip" : "PatternCoaster.Pose.Rule"],
                "Design.PatternCoaster.Pose.Rule")
        ];
        vm.SetBlock("pose-readout", poseBlock);

        // Link and relink commands are enabled only for a valid source with no raw inputs and an
        // edit session with zero draft errors. A null _pcoEdit makes this false.
        var evidenceLive = source is { IsValid: true } && sourceRaw.Count == 0
            && _pcoEdit?.DraftErrors is { Count: 0 };
        foreach (var kind in PatternCoasterTemplateDefinition.EvidenceKinds)
        {
            var recordBlock = PcoBlock(kind + "-record");
            PcoClear(recordBlock);
            // A ".st" value of "rec" marks this kind's record as linked.
            var linked = TorviNia.Core.Templates.PatternCoasterParameterResolver.E(values, kind + ".st") == "rec";
            // Without evidence, a linked record defaults to "incomplete" and an unlinked one to
            // "unverified".
            var evidence = sourceEvidence[kind] ?? new PatternCoasterEvidence(
                kind, linked ? "incomplete" : "unverified", [], [], null, null, null);
            var lines = new List<DeskPlateLine>
            {
                new(
                    CadTexts["PatternCoaster.Record.Label." + kind],
                    PatternCoasterEvidenceText(evidence, true),
                    "Design.PatternCoaster.Record." + kind + ".State")
            };
            if (linked)
            {
                var link = TorviNia.Core.Templates.PatternCoasterParameterResolver.T(values, kind + ".lk");
                if (link is { Length: > 0 })
                {
                    lines.Add(new DeskPlateLine(
                        CadTexts["PatternCoaster.Evidence.Link"], link,
                        "Design.PatternCoaster.Record." + kind + ".LinkInfo"));
                }
            }
            if (linked)
            {
                lines.Add(new DeskPlateLine(
                    CadTexts["PatternCoaster.Evidence.Snapshot"],
                    PatternCoasterArgumentText(
                        TorviNia.Core.Templates.PatternCoasterParameterResolver.RecordConditionText(values, kind)),
                    "Design.PatternCoaster.Record." + kind + ".Snapshot"));
            }
            // The previous-value line shows fixed text; only whether ".prev" is non-empty matters.
            var showPrev = TorviNia.Core.Templates.PatternCoasterParameterResolver.T(values, kind + ".prev");
            if (showPrev is { Length: > 0 })
            {
                lines.Add(new DeskPlateLine(
                    CadTexts["PatternCoaster.Evidence.Prev"],
                    CadTexts["PatternCoaster.Evidence.PrevValue"],
                    "Design.PatternCoaster.Record." + kind + ".Prev"));
            }
            recordBlock.Lines = lines;
            // Unlinked records offer Link. Linked ones offer Relink only in the stale, incomplete
            // or oldrule states. Unlink is always listed but gets a command only when the record
            // is linked, and a null command is passed together with the disabled text.
            var accept = new List<DeskPlateAction>();
            if (!linked)
            {
                accept.Add(new DeskPlateAction(
                    CadTexts["PatternCoaster.Record.LinkAction." + kind],
                    evidenceLive
                        ? new RelayCommand(() => LinkPatternCoasterRecord(kind))
                        : null,
                    "Design.PatternCoaster.Record." + kind + ".Link", "soft",
                    CadTexts["PatternCoaster.Evidence.LinkDisabled"]));
            }
            else
            {
                var state = evidence.State;
                if (state is "stale" or "incomplete" or "oldrule")
                {
                    accept.Add(new DeskPlateAction(
                        CadTexts["PatternCoaster.Evidence.Relink"],
                        evidenceLive
                            ? new RelayCommand(() => RelinkPatternCoasterRecord(kind))
                            : null,
                        "Design.PatternCoaster.Record." + kind + ".Relink", "soft",
                        CadTexts["PatternCoaster.Evidence.LinkDisabled"]));
                }
            }
            accept.Add(new DeskPlateAction(
                CadTexts["PatternCoaster.Evidence.Unlink"],
                linked
                    ? new RelayCommand(() => UnlinkPatternCoasterRecord(kind))
                    : null,
                "Design.PatternCoaster.Record." + kind + ".Unlink", "ghost",
                CadTexts["PatternCoaster.Evidence.UnlinkDisabled"]));
            recordBlock.Actions = accept;
            var recordNotices = new List<DeskPlateNotice>
            {
                new(PpNoticeKind.Info,
                    CadTexts["PatternCoaster.Record.Rule." + kind],
                    "Design.PatternCoaster.Record." + kind + ".Rule")
            };
            // The relink hint warns only for stale and incomplete, although oldrule also gets a
            // Relink action.
            if (evidence.State is "stale" or "incomplete")
            {
                recordNotices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                    CadTexts["PatternCoaster.Evidence.RelinkHint"],
                    "Design.PatternCoaster.Record." + kind + ".RelinkHint"));
            }
            recordBlock.Notices = recordNotices;
            vm.SetBlock(kind + "-record", recordBlock);
        }
    }

    /// <summary>
    /// Fills the summary block from the shown instance. It adds an expected-value notice when the
    /// editor values differ from the shown inputs, then always adds the default-rule and reference
    /// notes.
    /// </summary>
    private void RefreshPatternCoasterSummary(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PatternCoasterModel? model,
        bool pending,
        CadPartSetTemplateInstance? shown)
    {
        var block = PcoBlock("summary");
        block.Lines = shown is null ? [] : PatternCoasterSummaryLines(shown);
        var extra = new List<DeskPlateNotice>();
        // 参照途中の編集値と、出力で参照中の版は同じ値ではない。
        if (shown is not null && !PatternCoasterSameInput(values, shown))
        {
            // The notice is Info when the model is valid or a result is pending, and Warning
            // otherwise. The text is Conflict only for an invalid model with nothing pending, and
            // Pending otherwise. The envelope and version suffix is added only for a valid model
            // with a three-part envelope and nothing pending. A null model with nothing pending
            // gives a Warning that carries the Pending text.
            extra.Add(new DeskPlateNotice(
                (model is not null && model.IsValid) || pending
                    ? PpNoticeKind.Info : PpNoticeKind.Warning,
                CadTexts[model is not null && !model.IsValid && !pending
                    ? "PenHolder.Panel.Expected.Conflict" : "PenHolder.Panel.Expected.Pending"]
                    + (model is not null && model.IsValid && model.EnvelopeSize.Count == 3 && !pending
                        ? CadTexts.Format("PenHolder.Panel.Expected.Value",
                            CstT3(model.EnvelopeSize), shown.ResultVersion)
                        : ""),
                "Design.PatternCoaster.Summary.Expected"));
        }
        extra.Add(new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts.Format("PenHolder.Panel.DefaultRule",
                PatternCoasterParameterResolver.R(90.0, 2)),
            "Design.PatternCoaster.Summary.DefaultRule"));
        extra.Add(new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["PatternCoaster.Panel.ReferenceNote"],
            "Design.PatternCoaster.Summary.Reference"));
        block.Notices = extra;
        // This block is not passed through PcoClear, so the caption is reset here while lines and
        // notices are replaced wholesale.
        block.Caption = "";
        vm.SetBlock("summary", block);
    }

    /// <summary>
    /// Warms using the currently selected device.
    /// </summary>
    private void WarmPatternCoaster(CadPartSetTemplateInstance instance)
        => WarmPatternCoaster(instance, PatternCoasterCurrentDevice());

    private void WarmPatternCoaster(CadPartSetTemplateInstance instance, PatternCoasterDevice device)
    {
        // The key joins the evaluator's cache key for the saved inputs and device with the result
        // version and the instance id in "N" format (32 hex digits, no hyphens). A new version or
        // another instance therefore starts a new warm-up.
        var key = PatternCoasterEvaluator.CacheKey(PatternCoasterSavedInputs(instance), device)
            + "|" + instance.ResultVersion + "|" + instance.InstanceId.ToString("N");
        if (key == _pcoWarmKey)
        {
            return;
        }
        _pcoWarmKey = key;
        // The task is discarded, so only the three exception types caught inside it are handled.
        _ = WarmPatternCoasterAsync(instance, device, key);
    }

    private async Task WarmPatternCoasterAsync(
        CadPartSetTemplateInstance instance, PatternCoasterDevice device, string key)
    {
        var ok = true;
        try
        {
            // Evaluation runs on the thread pool and its result is discarded. Because the await
            // does not use ConfigureAwait(false), the code after it resumes on the caller's
            // synchronization context.
            await Task.Run(() => PatternCoasterEvaluator.EvaluateCached(
                PatternCoasterSavedInputs(instance), device));
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or InvalidDataException
            or ArgumentException)
        {
            ok = false;
        }
        // The key is cleared only if it is still this task's own key. A later identical request
        // can then run again, while a newer warm-up stays guarded.
        if (_pcoWarmKey == key)
        {
            _pcoWarmKey = null;
        }
        if (!ok)
        {
            return;
        }
        // On success, the views that may show the result are refreshed. Output labels are
        // refreshed only while the preview is open and lists an output of this instance; the
        // preview and panel are refreshed only during an edit session.
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        if (IsCadOutputPreviewOpen
            && _cadOutputChoices.Any(c => instance.Outputs.Any(o => o.ItemId == c.Id)))
        {
            RefreshCadOutputChoiceLabels();
        }
        if (_pcoEdit is not null)
        {
            SchedulePreviewRefresh(true);
            RefreshPatternCoasterPanel();
        }
    }

    /// <summary>
    /// Narrows both coordinates to float.
    /// </summary>
    private static Vector2 CstV(double x, double y) => new((float)x, (float)y);

    /// <summary>
    /// Axis-aligned rectangle as four corners: along y0 from x0 to x1, then back along y1.
    /// </summary>
    private static Vector2[] CstRect(double x0, double y0, double x1, double y1)
        => new[] { CstV(x0, y0), CstV(x1, y0), CstV(x1, y1), CstV(x0, y1) };

    /// <summary>
    /// Returns the frame's left and top with a margin of one sixtieth of the larger bounds
    /// dimension, but at least 0.5. Example: bounds of 120 by 30 give a margin of 2; bounds of 12
    /// by 8 give 0.2, which is raised to 0.5.
    /// </summary>
    private static (double Left, double Top) CstFrame(IEnumerable<Vector2[]> all)
    {
        var b = NameplatePlanarGeometry.Bounds(all);
        var m = Math.Max(0.5, Math.Max(b.Width, b.Height) / 60.0);
        return (b.Left - m, b.Top + m);
    }

    private static Geometry? CstFigure(Vector2[][] main, IReadOnlyList<Vector2[]> marks, out Geometry? accent)
    {
        // The frame is computed over main and marks together, so both geometries share one origin
        // and the accent overlays the body.
        var (left, top) = CstFrame(main.Concat(marks));
        // Marks are unioned into one outline; with no marks, the accent is built from an empty
        // list.
        accent = FigureGeometry(marks.Count > 0
            ? NameplatePlanarGeometry.Union(marks) : [], left, top);
        return FigureGeometry(main, left, top);
    }

    private static Geometry? PatternCoasterTopFigure(
        PatternCoasterModel model, out Geometry? accent)
    {
        var body = Brinelor.Desktop.App.Services.PatternCoasterCoverGeometry.Solids(model).ToArray();
        var marks = Brinelor.Desktop.App.Services.PatternCoasterCoverGeometry.Accents(model).ToList();
        // With no solids, a unit square at the origin is drawn instead, so a frame can still be
        // computed.
        if (body.Length == 0)
        {
            body = [CstRect(0, 0, 1, 1)];
        }
        return CstFigure(body, marks, out accent);
    }

    private static Geometry? PatternCoasterSlabFigure(
        PatternCoasterModel model, PatternCoasterSectionPlane plane, out Geometry? accent)
    {
        var main = new List<Vector2[]>();
        var marks = new List<Vector2[]>();
        // A plane whose normal lies mostly along X cuts at x = plane.At, so the resulting
        // intervals run along Y.
        var byY = Math.Abs(plane.Normal.X) > 0.5;
        // In emboss mode, slabs whose Z0 is at or above HostZ minus the tolerance go to the accent
        // marks. In other modes the infinite threshold sends every slab to main.
        var collarTop = model.Mode == "emboss"
            ? model.HostZ - SplitCollarAxisRotationTolerance
            : double.PositiveInfinity;
        foreach (var slab in model.Slabs)
        {
            // Each interval becomes a rectangle spanning the interval horizontally and the slab's
            // Z0 to Z1 vertically.
            foreach (var (a, b) in PatternCoasterCut(slab, plane.At, byY))
            {
                (slab.Z0 >= collarTop ? marks : main).Add(CstRect(a, slab.Z0, b, slab.Z1));
            }
        }
        // If every rectangle landed in marks, the first mark also serves as main; with no cut at
        // all, a unit square is drawn.
        if (main.Count == 0)
        {
            main.Add(marks.Count > 0 ? marks[0] : CstRect(0, 0, 1, 1));
        }
        return CstFigure(main.ToArray(), marks, out accent);
    }

    /// <summary>切片高さ <paramref name="c"/> の水平線と外周の交点に切った区間（mm）。</summary>
    private static IEnumerable<(double A, double B)> PatternCoasterCut(
        PatternCoasterSlab slab, double c, bool alongY)
    {
        var crossings = new List<double>();
        foreach (var region in slab.Regions)
        {
            // Outer rings and holes feed the same crossing list, so after sorting the holes split
            // the inside intervals.
            foreach (var ring in new[] { region.OuterMm }.Concat(region.HolesMm))
            {
                for (var i = 0; i < ring.Length; i++)
                {
                    var p = ring[i];
                    // The modulo closes the ring by pairing the last vertex with the first.
                    var q = ring[(i + 1) % ring.Length];
                    // u is the coordinate compared with c and d is the coordinate along the cut;
                    // alongY compares x (Item1) and reports y.
                    var u1 = alongY ? p.Item1 : p.Item2;
                    var u2 = alongY ? q.Item1 : q.Item2;
                    var d1 = alongY ? p.Item2 : p.Item1;
                    var d2 = alongY ? q.Item2 : q.Item1;
                    var f = u1 - c;
                    var g = u2 - c;
                    // An edge crosses when its ends lie on different sides. A vertex exactly at c
                    // counts as below, so a vertex where the outline passes through c is counted
                    // once.
                    if (f != g && (f > 0) != (g > 0))
                    {
                        // Linear interpolation. Example: p=(0,2), q=(10,6), alongY false and c=4
                        // give f=-2, g=2 and a fraction of 0.5, so the crossing is at 5.
                        crossings.Add(d1 + (d2 - d1) * (f / (f - g)));
                    }
                }
            }
        }
        // Sorted crossings are paired in order (even-odd rule). An unpaired last crossing is
        // ignored, and intervals of 1e-6 or less are dropped.
        crossings.Sort();
        for (var i = 0; i + 1 < crossings.Count; i += 2)
        {
            if (crossings[i + 1] - crossings[i] > 1e-6)
            {
                yield return (crossings[i], crossings[i + 1]);
            }
        }
    }

    /// <summary>
    /// Draws the process path strip: 200 segments, each coloured by the worst status sampled in it,
    /// plus tick marks, a progress window and one geometry layer per status.
    /// </summary>
    private void PatternCoasterPathFigure(PatternCoasterModel model, DeskPlateBlockViewModel block)
    {
        const double H = 3.0;
        // Severity order for a segment: hit over unk over touch over off. "ok" and any other key
        // rank 0.
        static int Rank(string key) => key switch
        {
            "hit" => 4,
            "unk" => 3,
            "touch" => 2,
            "off" => 1,
            _ => 0
        };
        var ok = new List<Vector2[]>();
        var hit = new List<Vector2[]>();
        var unk = new List<Vector2[]>();
        var touch = new List<Vector2[]>();
        var off = new List<Vector2[]>();
        var window = new List<Vector2[]> { CstRect(_pcoProgress - 0.15, -1.6, _pcoProgress + 0.15, 3.6) };
        const int segments = 200;
        // Segments step by 0.5 and are 0.43 wide, which covers x from 0 to 99.93 with small gaps
        // between them.
        for (var i = 0; i < segments; i++)
        {
            var x = i * 0.5;
            var x2 = x + 0.43;
            var colorKey = "ok";
            // Samples at x plus half of each listed width and keeps the highest-ranked key.
            // Example: width 0.9 samples at x + 0.45.
            foreach (var width in new[] { Stencil2DBridgeWidthStep, 0.5, 0.9 })
            {
                var key = PatternCoasterProcess.ColorKey(
                    PatternCoasterProcess.EvalAt(model, x + 0.5 * width).Item1);
                if (Rank(key) > Rank(colorKey))
                {
                    colorKey = key;
                }
            }
            // hit, unk and touch fill the full strip height, off is a slanted parallelogram, and
            // ok is a thin band from 1.2 to 1.8.
            switch (colorKey)
            {
                case "hit": hit.Add(CstRect(x, 0, x2, H)); break;
                case "unk": unk.Add(CstRect(x, 0, x2, H)); break;
                case "touch": touch.Add(CstRect(x, 0, x2, H)); break;
                case "off":
                    off.Add(new[] { CstV(x, 0), CstV(x + 0.15, 0), CstV(x2, H), CstV(x2 - 0.15, H) });
                    break;
                default: ok.Add(CstRect(x, H * 0.4, x2, H * 0.6)); break;
            }
        }
        // Ticks below the strip mark each sequence position after the first; they are drawn in the
        // ok layer.
        foreach (var (px, _, _) in PatternCoasterProcess.Seq.Skip(1))
        {
            ok.Add(CstRect(px - Stencil2DBridgeWidthStep, -1.4, px + Stencil2DBridgeWidthStep, -0.5));
        }
        // A fixed frame from x -1 to 101 keeps the scale independent of what is drawn; its width
        // of 102 gives a margin of 1.7.
        var (left, top) = CstFrame(new[] { CstRect(-1, -1.6, 101, H + 0.6) });
        block.Figure = FigureGeometry(ok.ToArray(), left, top);
        block.FigureAccent = FigureGeometry(window, left, top);
        // Each status layer is null when it has no shapes.
        block.FigureDanger = hit.Count > 0 ? FigureGeometry(hit, left, top) : null;
        block.FigureWarning = unk.Count > 0 ? FigureGeometry(unk, left, top) : null;
        block.FigureNotice = touch.Count > 0 ? FigureGeometry(touch, left, top) : null;
        block.FigureMuted = off.Count > 0 ? FigureGeometry(off, left, top) : null;
    }

    /// <summary>
    /// Rebuilds the SVG source cache from the instance's pattern sources; a null instance or null
    /// sources leave the cache empty.
    /// </summary>
    private void LoadPatternCoasterResources(CadPartSetTemplateInstance? existing)
    {
        _pcoSvgSources.Clear();
        foreach (var (id, value) in existing?.PatternSources ?? new Dictionary<string, string>())
        {
            // Keys that are not SVG content ids are skipped.
            if (!PatternCoasterParameterResolver.IsSvgContentId(id))
            {
                continue;
            }
            // id の中身と識別子が合う断片だけを取り込む。
            if (PatternCoasterParameterResolver.SvgContentId(value) != id)
            {
                continue;
            }
            _pcoSvgSources[id] = value;
        }
    }

    private void ClearPatternCoasterResources()
    {
        _pcoSvgSources.Clear();
    }

    /// <summary>
    /// Returns the cached source for the resource the values select, or null when none is selected
    /// or its source is not loaded.
    /// </summary>
    private string? PatternCoasterSvgSourceFor(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var resource = PatternCoasterParameterResolver.SvgResource(values);
        return resource is not null && _pcoSvgSources.TryGetValue(resource.Id, out var source)
            ? source
            : null;
    }

    /// <summary>
    /// Key part for the SVG source: "-" with no resource, otherwise the id followed by "+" when its
    /// source is loaded or "!" when it is not, so loading the source changes the key.
    /// </summary>
    private string PatternCoasterSvgSourceKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var resource = PatternCoasterParameterResolver.SvgResource(values);
        return resource is null
            ? "-"
            : resource.Id + (_pcoSvgSources.ContainsKey(resource.Id) ? "+" : "!");
    }

    /// <summary>
    /// Compares presence only. Returns true when the values select no resource; otherwise it
    /// returns true when the committed instance and the cache both have, or both lack, that
    /// resource's source.
    /// </summary>
    private bool PatternCoasterSameResources(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed)
    {
        var resource = PatternCoasterParameterResolver.SvgResource(values);
        if (resource is null)
        {
            return true;
        }
        return (committed.PatternSources?.ContainsKey(resource.Id) == true)
            == _pcoSvgSources.ContainsKey(resource.Id);
    }
}
