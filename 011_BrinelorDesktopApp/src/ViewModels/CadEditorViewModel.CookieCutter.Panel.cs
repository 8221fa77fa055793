/*
 * Builds the cookie-cutter path readout, the summary block, background warm-up and the 2D figures
 * for the editor panel. RefreshCookieCutterPathBlock reads the processing result at the current
 * progress percent in _ccsProgress and fills the path block with text lines, status rows, phase
 * buttons, a progress control and a strip figure. The buttons and the progress control write back
 * through SetCookieCutterProgress. WarmCookieCutter runs the cached evaluation off the UI thread,
 * uses _ccsWarmKey to drop repeat requests, and then refreshes dependent views. The figure helpers
 * turn rings or rectangles into Geometry through one shared frame origin, so accent layers line up
 * with the main layer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Media;
using Clipper2Lib;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

// 틀조각 도면패널·미리보기.
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Created on the first path refresh that has phases, then reused on every later refresh.
    /// </summary>
    private DeskPlateProgress? _ccsPathProgress; // 공정표 진행
    /// <summary>
    /// Key of the warm-up now running, or null when none is running. A request with an equal key is
    /// dropped.
    /// </summary>
    private string? _ccsWarmKey;
    /// <summary>
    /// Progress as a whole percent. It is divided by 100 before it is passed to At and drawn as the
    /// cursor x on the path strip.
    /// </summary>
    private int _ccsProgress; // 공정표 진행(눈금 0~100)

    private void RefreshCookieCutterPathBlock(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CookieCutterEvaluation source,
        DeskPlateNotice[] readOnly,
        CookieCutterProcessResult? detail)
    {
        // The block is cleared and rebuilt on each call, so lines, rows and actions from an
        // earlier result never stay behind.
        var block = CcsBlock("path-readout");
        CcsClear(block);
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["Design.CookieCutter.Path.Rule"], "Design.CookieCutter.Path.Rule"),
        };
        // Rows, actions, progress and the figure are built only when the result has at least one
        // phase. CookieCutterPathFigure depends on this for its tick range.
        if (source is not null && detail is not null && detail.Phases is { Count: > 0 })
        {
            var p = detail;
            // At may return null. In that case the current-position line and the away-hit warning
            // are left out.
            var pos = p.At(_ccsProgress / 100.0);
            var lines = new List<DeskPlateLine>
            {
                new(
                    CadTexts["Design.CookieCutter.Path.Overview"],
                    CadTexts.Format(
                        "Design.CookieCutter.Path.OverviewValue",
                        CookieCutterContactName(source.Relations.PathState),
                        CookieCutterArgumentText(source.Relations.PathWhy)),
                    "Design.CookieCutter.Path.Overview"),
            };
            if (pos is not null)
            {
                // The phase is found by PhaseIndex in the Phases list, and its code is turned into
                // a "path."-prefixed phrase.
                var phaseName = CookieCutterArgumentText(CookieCutterParameterResolver.Phrase(
                    "path." + p.Phases[pos.PhaseIndex].Code));
                lines.Add(new DeskPlateLine(
                    CadTexts["Design.CookieCutter.Path.Current"],
                    CadTexts.Format(
                        "Design.CookieCutter.Path.CurrentValue",
                        _ccsProgress,
                        phaseName,
                        CcsMm3(pos.CutterZ),
                        pos.StampB is { } stampZ ? CcsMm3(stampZ) : "—",
                        CookieCutterContactName(CookieCutterContactCode(pos.State))),
                    "Design.CookieCutter.Path.Current"));
                if (pos.HasAwayHit)
                {
                    notices.Add(new DeskPlateNotice(
                        PpNoticeKind.Warning,
                        CookieCutterArgumentText(CookieCutterParameterResolver.Phrase("path.allHit")),
                        "Design.CookieCutter.Path.AwayHit"));
                }
            }

            var rows = new List<DeskPlateStatusRow>();
            // Only the first 12 rows are listed. Each row's index becomes part of its stable id.
            foreach (var (r, idx) in p.Rows.Select((r, i) => (r, i)).Take(12))
            {
                var st = CookieCutterContactCode(r.Worst);
                // The most severe non-empty span list is shown, in the order Hit, Poss, PTouch,
                // then Touch. For example, a row with no hits but with possible spans lists its
                // Poss intervals.
                var spans = r.Hit.Count > 0
                    ? r.Hit
                    : r.Poss.Count > 0
                        ? r.Poss
                        : r.PTouch.Count > 0
                            ? r.PTouch
                            : r.Touch;
                // Unknown rows show a reason phrase looked up under "refUnk."+Why, or the raw Why
                // if there is no phrase, or empty text if Why is null. Other rows show their
                // intervals, or the Clear text when every list is empty.
                var detailText = r.Unknown
                    ? CookieCutterArgumentText(r.Why is { } why
                        ? CookieCutterParameterResolver.Phrases.GetValueOrDefault("refUnk." + why, why)
                        : "")
                    : spans.Count > 0
                        ? CookieCutterArgumentText(CookieCutterIntervals.Text(spans))
                        : CadTexts["Design.CookieCutter.Path.Clear"];
                rows.Add(new DeskPlateStatusRow(
                    CookieCutterPathRowName(p, r),
                    CookieCutterContactName(st),
                    detailText,
                    CookieCutterContactTone(st),
                    "Design.CookieCutter.Path.Row." + idx.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)));
            }

            var flagged = CcsLayerLine(source, "path", "Design.CookieCutter.Path.Status");
            if (flagged is not null)
            {
                lines.Add(flagged);
            }
            block.Lines = lines;
            block.Statuses = rows;
            var s02 = CookieCutterParameterResolver.IsS02(values);
            // One button per path action. A button is styled "soft" only when the path view is
            // active and progress equals its percent exactly. All other buttons are "ghost".
            block.Actions = [.. CookieCutterPathActions(s02).Select(a => new DeskPlateAction(
                CadTexts.Format(
                    "Design.CookieCutter.Action.Label",
                    CadTexts["Design.CookieCutter.Step." + a.Phase],
                    a.Percent),
                new RelayCommand(() => SetCookieCutterProgress(a.Percent)),
                "Design.CookieCutter.Action." + a.Phase,
                _ccsViewMode == "path" && _ccsProgress == a.Percent ? "soft" : "ghost",
                ""))];
            // The same progress control is reused, so its callback is attached only once.
            var progress = _ccsPathProgress ??= new DeskPlateProgress(
                "Design.CookieCutter.Path.Progress", SetCookieCutterProgress);
            progress.Show(_ccsProgress, CadTexts.Format(
                "Design.CookieCutter.Path.ProgressLabel", _ccsProgress));
            block.Progress = progress;
            CookieCutterPathFigure(p, block);
            block.FigureCaption = CadTexts["Design.CookieCutter.Path.FigureCaption"];
        }
        else if (source is not null)
        {
            // The source exists but has no phases, so an info notice takes the place of the
            // readout.
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts["Design.CookieCutter.Path.None"],
                "Design.CookieCutter.Path.None"));
        }

        // The fixed rule notice comes first, then any added notices, and the caller's read-only
        // notices go last.
        block.Notices = [.. notices, .. readOnly];
        vm.SetBlock("path-readout", block);
    }

    private static string? CookieCutterPathRowName(
        CookieCutterProcessResult p, CookieCutterPathRow row)
    {
        // If the row's phase id matches no phase, the "cut" phrase is used.
        var phase = CookieCutterParameterResolver.Phrase(
            "path." + (p.Phases.FirstOrDefault(ph => ph.Id == row.Phase)?.Code ?? "cut"));
        var role = CookieCutterTemplateDefinition.RoleName(row.Member
            == CookieCutterMember.Stamp
            ? "stamp"
            : "cutter");
        var kind = CookieCutterParameterResolver.Phrase("path.obj." + row.Kind);
        return CookieCutterArgumentText(CookieCutterParameterResolver.Phrase(
            "path.tag", phase, role, kind)
            + (row.Hold ? CookieCutterParameterResolver.Phrase("path.hold") : ""));
    }

    /// <summary>
    /// Any state not listed here, including new enum values, maps to "clear".
    /// </summary>
    private static string CookieCutterContactCode(CookieCutterContactState state) => state switch
    {
        CookieCutterContactState.Hit => "hit",
        CookieCutterContactState.Possible => "poss",
        CookieCutterContactState.Unknown => "unk",
        CookieCutterContactState.PossibleTouch => "ptouch",
        CookieCutterContactState.Touch => "touch",
        _ => "clear",
    };

    /// <summary>
    /// "ok" is treated as "clear". Any other unknown code is shown with the "pending" text.
    /// </summary>
    private static string CookieCutterContactName(string code) => UiTexts["Design.CookieCutter.Contact." + code switch
    {
        "hit" => "hit",
        "unk" => "unk",
        "poss" => "poss",
        "ptouch" => "ptouch",
        "touch" => "touch",
        "clear" or "ok" => "clear",
        _ => "pending",
    }];

    /// <summary>
    /// Every code other than hit, touch, clear and ok falls through to Warning. This covers poss,
    /// unk, ptouch and pending.
    /// </summary>
    private static PpSemanticTone CookieCutterContactTone(string code) => code switch
    {
        "hit" => PpSemanticTone.Danger,
        "touch" => PpSemanticTone.Notice,
        "clear" or "ok" => PpSemanticTone.Success,
        _ => PpSemanticTone.Warning,
    };

    /// <summary>
    /// Codes not in the list fall back to the "pending" label.
    /// </summary>
    private static string CookieCutterFitStateName(string code) => UiTexts["Design.CookieCutter.Fit." + code switch
    {
        "clear" => "clear",
        "touch" => "touch",
        "hit" => "hit",
        "off" => "off",
        "poss" => "poss",
        "unconf" => "unconf",
        "na" => "na",
        _ => "pending",
    }];

    /// <summary>
    /// Codes other than ok, bad, unconf and off use the "unknown" label.
    /// </summary>
    private static string CookieCutterMaterialStateName(string code) => UiTexts["Design.CookieCutter.Mat."
        + (code is "ok" or "bad" or "unconf" or "off" ? code : "unknown")];

    private void RefreshCookieCutterSummary(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CookieCutterEvaluation? model,
        bool pending,
        CadPartSetTemplateInstance? shown)
    {
        var summary = CcsBlock("summary");
        summary.Lines = shown is null ? [] : CookieCutterSummaryLines(shown);
        var notices = new List<DeskPlateNotice>();
        // The expected-result notice appears only when an instance is shown and the current values
        // differ from its saved inputs.
        if (shown is not null && !CookieCutterSameInput(values, shown))
        {
            // Shown as a warning only when a model exists, is invalid and nothing is pending.
            var ok = (model is not null && model.IsValid) || pending;
            notices.Add(new DeskPlateNotice(
                ok ? PpNoticeKind.Info : PpNoticeKind.Warning,
                CadTexts[model is not null && !model.IsValid && !pending
                    ? "PenHolder.Panel.Expected.Conflict"
                    : "PenHolder.Panel.Expected.Pending"]
                + ((model is not null && model.IsValid && model.EnvelopeSize.Count == 3 && !pending
                    ? CadTexts.Format("PenHolder.Panel.Expected.Value",
                        CcsT3(model.EnvelopeSize), shown.ResultVersion)
                    : "")),
                "Design.CookieCutter.Summary.Expected"));
        }
        notices.Add(new DeskPlateNotice(
            PpNoticeKind.Info,
            CadTexts.Format(
                "PenHolder.Panel.DefaultRule",
                CookieCutterParameterResolver.R(90.0, 2)),
            "Design.CookieCutter.Summary.DefaultRule"));
        notices.Add(new DeskPlateNotice(
            PpNoticeKind.Info,
            CadTexts["Design.CookieCutter.Panel.ReferenceNote"],
            "Design.CookieCutter.Summary.Reference"));
        summary.Notices = notices;
        summary.Caption = "";
        vm.SetBlock("summary", summary);
    }
    private void WarmCookieCutter(CadPartSetTemplateInstance instance) => WarmCookieCutter(
        instance, CookieCutterCurrentDevice());

    private void WarmCookieCutter(
        CadPartSetTemplateInstance instance,
        CookieCutterDevice device)
    {
        // The cache key is combined with the result version and the instance id in "N" format. A
        // new version or a different instance therefore starts a fresh warm-up even when inputs
        // and device are the same.
        var key = CookieCutterEvaluator.CacheKey(
            CookieCutterSavedInputs(instance), device)
            + "|" + instance.ResultVersion + "|" + instance.InstanceId.ToString("N");
        if (key == _ccsWarmKey)
        {
            return;
        }
        _ccsWarmKey = key;
        // The task is discarded, and the method returns before the evaluation finishes.
        _ = WarmCookieCutterAsync(instance, device, key);
    }

    private async Task WarmCookieCutterAsync(
        CadPartSetTemplateInstance instance,
        CookieCutterDevice device,
        string key)
    {
        var ok = true;
        try
        {
            // Only the cache fill matters here, so the returned evaluation is discarded.
            _ = await Task.Run(() => CookieCutterEvaluator.EvaluateCached(
                CookieCutterSavedInputs(instance),
                device));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            ok = false;
        }
        // The key is cleared only if no newer request has replaced it, so an equal key can trigger
        // a warm-up again later.
        if (_ccsWarmKey == key)
        {
            _ccsWarmKey = null;
        }
        if (!ok)
        {
            return;
        }
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        // Output labels are refreshed only when the preview is open and one of its choices belongs
        // to this instance.
        if (IsCadOutputPreviewOpen
            && _cadOutputChoices.Any(c =>
                instance.Outputs.Any(o => o.ItemId == c.Id)))
        {
            RefreshCadOutputChoiceLabels();
        }
        // The preview and panel are refreshed only while a cookie-cutter edit is active.
        if (_ccsEdit is null)
        {
            return;
        }
        SchedulePreviewRefresh(true);
        RefreshCookieCutterPanel();
    }

    private static System.Numerics.Vector2 CcsV(double x, double y)
        => new((float)x, (float)y);

    private static System.Numerics.Vector2[] CcsRect(
        double x0, double y0, double x1, double y1)
        => [CcsV(x0, y0), CcsV(x1, y0), CcsV(x1, y1), CcsV(x0, y1)];

    /// <summary>
    /// Integer Clipper coordinates are cast to float vectors, one array per ring.
    /// </summary>
    internal static IEnumerable<System.Numerics.Vector2[]> CookieCutterRings(
        Paths64 region)
        => CookieCutterPlanar.ToRings(region).Select(r =>
            r.Select(p => CcsV(p.X, p.Y)).ToArray());

    private static (double X, double Y) CcsFrame(
        IEnumerable<System.Numerics.Vector2[]> all)
    {
        var box = NameplatePlanarGeometry.Bounds(all);
        // The padding is 1/60 of the larger side, but never less than 0.5. A 30 by 12 box gets 0.5
        // and a 120-wide box gets 2.
        var pad = Math.Max(0.5, Math.Max(box.Width, box.Height) / 60);
        return (box.Left - pad, box.Top + pad);
    }

    internal static Geometry CookieCutterRegionFigure(
        Paths64 body,
        Paths64 pattern,
        bool workFace,
        out Geometry accent)
    {
        // The work-face view transforms the body and the pattern in the same way before they are
        // framed together.
        var b = workFace ? CookieCutterSection.WorkViewRegion(body) : body;
        var p = workFace ? CookieCutterSection.WorkViewRegion(pattern) : pattern;
        var br = CookieCutterRings(b).ToArray();
        var pr = CookieCutterRings(p).ToArray();
        // Both layers share one frame origin so that the accent pattern overlays the body exactly.
        var (x0, y0) = CcsFrame([.. br, .. pr]);
        accent = FigureGeometry(pr, x0, y0);
        return FigureGeometry(br, x0, y0);
    }

    internal static Geometry CookieCutterSectionFigure(
        CookieCutterEvaluation model,
        CookieCutterSectionPlane plane,
        out Geometry accent)
    {
        var cells = CookieCutterSection.Cells(model, plane);
        var cutter = cells.Where(c => c.Role == "cutter")
            .Select(c => CcsRect(c.U0, c.Z0, c.U1, c.Z1)).ToArray();
        var stamp = cells.Where(c => c.Role == "stamp")
            .Select(c => CcsRect(c.U0, c.Z0, c.U1, c.Z1)).ToArray();
        if (cutter.Length + stamp.Length == 0)
        {
            // With no cells, the accent is empty and the main figure is a 0.01 square at the
            // origin instead of an empty geometry.
            accent = FigureGeometry([], 0, 0);
            return FigureGeometry([CcsRect(0, 0, 0.01, 0.01)], 0, 0);
        }
        var (x0, y0) = CcsFrame([.. cutter, .. stamp]);
        // Stamp cells go to the accent layer and cutter cells to the main layer.
        accent = FigureGeometry(stamp, x0, y0);
        return FigureGeometry(cutter, x0, y0);
    }

    private void CookieCutterPathFigure(
        CookieCutterProcessResult model,
        DeskPlateBlockViewModel block)
    {
        // The severity order used to colour a strip cell. A higher rank wins.
        int Rank(CookieCutterContactState t) => t switch
        {
            CookieCutterContactState.Hit => 4,
            CookieCutterContactState.Unknown or CookieCutterContactState.Possible => 3,
            CookieCutterContactState.Touch or CookieCutterContactState.PossibleTouch => 2,
            _ => 0,
        };
        var body = new List<System.Numerics.Vector2[]>();
        var hit = new List<System.Numerics.Vector2[]>();
        var amb = new List<System.Numerics.Vector2[]>();
        var tch = new List<System.Numerics.Vector2[]>();
        // The strip covers 0 to 100 percent in 200 cells, each 0.43 wide on a 0.5 step. Cell k=10
        // covers 5 to 5.43 and is sampled at 5.05, 5.25 and 5.45 percent.
        for (var k = 0; k < 200; k++)
        {
            var start = k * 0.5;
            var end = start + 0.43;
            var rank = 0;
            foreach (var u in new[] { 0.1, 0.5, 0.9 })
            {
                var at = model.At((start + 0.5 * u) / 100);
                if (at is not null)
                {
                    rank = Math.Max(rank, Rank(at.State));
                }
            }
            switch (rank)
            {
                case 4: hit.Add(CcsRect(start, 0, end, 3)); break;
                case 3: amb.Add(CcsRect(start, 0, end, 3)); break;
                case 2: tch.Add(CcsRect(start, 0, end, 3)); break;
                // Clear cells are drawn as a thin bar from 1.2 to 1.8. Flagged cells use the full
                // height of 0 to 3.
                default: body.Add(CcsRect(start, 1.5 - 0.3, end, 1.5 + 0.3)); break;
            }
        }
        // Phase dividers are ticks below the strip. With 4 phases they fall at x = 25, 50 and 75.
        foreach (var idx in Enumerable.Range(1, model.Phases.Count - 1))
        {
            var x = 100.0 * idx / model.Phases.Count;
            body.Add(CcsRect(x - 0.1, -1.4, x + 0.1, -0.5));
        }
        var bars = new List<System.Numerics.Vector2[]>();
        // The progress cursor is 0.3 wide and spans the whole figure height.
        bars.Add(CcsRect(_ccsProgress - 0.15, -1.6, _ccsProgress + 0.15, 3.6));
        // The frame comes from a fixed -1..101 box, not from the content, so the origin stays put
        // as cells change. The padding is 102/60 = 1.7, which gives x0 = -2.7.
        var (x0, y0) = CcsFrame([CcsRect(-1, -1.6, 101, 3.6)]);
        block.Figure = FigureGeometry(body.ToArray(), x0, y0);
        block.FigureAccent = FigureGeometry(bars, x0, y0);
        // Each severity layer is null when it has no cells.
        block.FigureDanger = hit.Count > 0 ? FigureGeometry(hit, x0, y0) : null;
        block.FigureWarning = amb.Count > 0 ? FigureGeometry(amb, x0, y0) : null;
        block.FigureNotice = tch.Count > 0 ? FigureGeometry(tch, x0, y0) : null;
        block.FigureMuted = null;
    }
}
