/*
 * Builds the planter's water readout panel block and a cross-section figure of tray, pot and
 * water, and searches for planter fix suggestions on a background thread. It also picks which item
 * planter dimensions attach to and the banner that explains why they are stale. Fix results are
 * published only if the settings panel and fix key still match the ones the search started with,
 * so a late search cannot overwrite newer state. WaitPlanterBackgroundAsync lets callers wait
 * until the evaluation, fix and style tasks stop being replaced.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using Avalonia.Media;
using System.Collections.Concurrent;
using System.Buffers;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Numerics;
using Clipper2Lib;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Importing;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>The CAD design tab: each opened template kind has its own edit session.</summary>
public sealed partial class CadEditorViewModel : ObservableObject {
    (PlanterModel? Source, IReadOnlyDictionary<string, CadMeshData>? Meshes, IReadOnlyDictionary<string, CadRigidPose>? Poses)? _plnDiagnostic;
    /// <summary>
    /// Cleared once a fix search publishes its result.
    /// </summary>
    System.Threading.CancellationTokenSource? _plnFixCancel;

    /// <summary>
    /// Runs on the thread pool and walks the model's issues in order, collecting fixes whose Action
    /// is not already in the list.
    /// </summary>
    async Task FindPlanterFixesAsync(TemplateSettingsViewModel vm, Dictionary<string, TemplateParameterValue> values,
        PlanterModel model, string key, PlanterDevice device, System.Threading.CancellationToken token) {
        try {
            var found = await System.Threading.Tasks.Task.Run(() => {
                var list = new List<PlanterFix>();
                // The limit is checked only before each issue, so one issue can push the list past
                // four; the Take(4) below trims it back.
                for (var i = 0; i < model.Issues.Count && list.Count < 4; i++)
                    foreach (var fix in PlanterFixes.For(values, model, i, device, token))
                        if (!list.Any(x => x.Action == fix.Action)) list.Add(fix);
                IReadOnlyList<PlanterFix> outValue = [.. list.Take(4)];
                return outValue;
            }, token);
            // Drops the result if the search was cancelled, the panel was replaced or a newer fix
            // key started, so a slow search never shows fixes for stale values.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _plnPanel) || _plnFixKey != key) return;
            _plnFixes = (key, found);
            _plnFixCancel = null;
            RefreshPlanterPanel();
        } catch (System.OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Waits at most eight rounds. Each round snapshots the three background tasks, awaits them all
    /// and returns only if none of the fields was swapped meanwhile; otherwise it waits again on
    /// the new tasks.
    /// </summary>
    internal async System.Threading.Tasks.Task WaitPlanterBackgroundAsync() {
        for (int i = 0; i < 8; i++) {
            var e = _plnEvaluation; var f = _plnFixTask; var s = _plnStyleWarm;
            await System.Threading.Tasks.Task.WhenAll(e, f, s)
                .ContinueWith(static _ => { }, System.Threading.Tasks.TaskScheduler.Default);
            // Gives continuations queued by the finished tasks a chance to run and replace the
            // fields before the comparison.
            await System.Threading.Tasks.Task.Yield();
            if (ReferenceEquals(e, _plnEvaluation) && ReferenceEquals(f, _plnFixTask) && ReferenceEquals(s, _plnStyleWarm)) return;
        }
    }

    /// <summary>
    /// Always starts with the water rule notice; readings are added only when the model has a tray,
    /// and the caller's read-only notices go last.
    /// </summary>
    void RefreshPlanterWaterBlock(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlanterModel? source, DeskPlateNotice[] readOnly) {
        var b = PlnBlock("water-readout"); PlnClear(b);
        var notices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, CadTexts["Planter.Water.Rule"], "Design.Planter.Water.Rule") };
        if (source is not null && source.Tray is not null) {
            var m = source;
            var w = m.Water;
            // Three cases: not used, valid level with an outlet clause only when both outlet
            // height and relation exist, or invalid when the level is bad or missing.
            var watertext = w.Used
                ? (!w.Bad && w.H is { } wh ? CadTexts.Format("Planter.Water.Value", PnMm(wh),
                    w.OutletHeight is { } oh && w.Relation is { } rel ? CadTexts.Format("Planter.Water.Outlet." + rel, PnMm(oh)) : "") : CadTexts["Planter.Water.Invalid"])
                : CadTexts["Planter.Water.NotUsed"];
            var lines = new List<DeskPlateLine> { new(CadTexts["Planter.Water.Level"], watertext, "Design.Planter.Water.Level") };
            lines.Add(new(CadTexts["Planter.Water.Outside"], PlanterCapacityText(m, brief: false), "Design.Planter.Water.Outside"));
            var cap = m.Capacity;
            if (cap is not null && cap.Cavity is { } cav) lines.Add(new(CadTexts["Planter.Cap.Cavity"], CadTexts.Format("Planter.Cap.Volume", PnMl(cav.Analytic), PnMl(cav.Mesh)), "Design.Planter.Cap.Cavity"));
            if (cap is not null) {
                lines.Add(new(CadTexts["Planter.Cap.Rim"], CadTexts.Format("Planter.Cap.VolumeAt", PnMm(cap.Ht), PnMl(cap.Rim.Analytic), PnMl(cap.Rim.Mesh)), "Design.Planter.Cap.Rim"));
                if (cap.ToH is { } th) lines.Add(new(CadTexts["Planter.Cap.ToH"], CadTexts.Format("Planter.Cap.VolumeAt", PnMm(cap.Effective), PnMl(th.Analytic), PnMl(th.Mesh)), "Design.Planter.Cap.ToH"));
                if (cap.Outside is { } outv) lines.Add(new(CadTexts["Planter.Cap.OutsideValue"], CadTexts.Format("Planter.Cap.Volume", PnMl(outv.Analytic), PnMl(outv.Mesh)), "Design.Planter.Cap.OutsideValue"));
                if (cap.Occupancy is { } oc) lines.Add(new(CadTexts["Planter.Cap.Occupancy"], CadTexts.Format("Planter.Cap.OccupancyValue", PnMl(oc.Analytic), PnMl(oc.Mesh),
                    string.Join(CadTexts["Template.Host.ListSeparator"], oc.Parts.Select(PlanterArgumentText))), "Design.Planter.Cap.Occupancy"));
                if (cap.Range is { } rg) lines.Add(new(CadTexts["Planter.Cap.Range"], CadTexts.Format("Planter.Cap.RangeValue", PnMm(rg.Range.Start), PnMm(rg.Range.End), PnMm(rg.MouthY),
                    rg.FootRange is { } f1 ? CadTexts.Format("Planter.Cap.RangePart", CadTexts["Planter.Arg.occ.feet"], PnMm(f1.Item1), PnMm(f1.Item2)) : CadTexts["Planter.Cap.RangeNone"],
                    rg.BodyRange is { } b2 ? CadTexts.Format("Planter.Cap.RangePart", CadTexts["Planter.Arg.occ.body"], PnMm(b2.Item1), PnMm(b2.Item2)) : CadTexts["Planter.Cap.RangeNone"]), "Design.Planter.Cap.Range"));
                // An over-height tag wins over the at-rim tag; the notice also shows the excess,
                // e.g. target 60 mm against height 45 mm gives 15 mm.
                if (cap.Tag is { Over: true } tg) notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("Planter.Cap.OverNotice", PnMm(tg.Target), PnMm(tg.Ht), PnMm(tg.Target - tg.Ht)), "Design.Planter.Cap.Over"));
                else if (cap.Tag is { AtRim: true } tg2) notices.Add(new(PpNoticeKind.Info, CadTexts.Format("Planter.Cap.RimNotice", PnMm(tg2.Ht)), "Design.Planter.Cap.AtRim"));
                // Suffixing with the running count gives each note a distinct id, since the list
                // already holds the rule notice and possibly an over or rim notice.
                foreach (var n in cap.Notes) notices.Add(new(PpNoticeKind.Info, PlanterArgumentText(n), "Design.Planter.Cap.Note." + notices.Count));
            }
            if (m.Drain is { On: true } d) lines.Add(new(CadTexts["Planter.Water.OpenArea"], CadTexts.Format("Planter.Water.OpenAreaValue",
                PnArea(d.OpenArea.Item1), PnArea(d.OpenArea.Item2), PnMm(d.OutletHeight)), "Design.Planter.Water.OpenArea"));
            b.Lines = lines;
            // The figure needs capacity data for the water height, so it is drawn only when water
            // is used and capacity was computed.
            if (w.Used && m.Capacity is not null) {
                b.Figure = PlanterWaterFigure(m, out var wacc);
                b.FigureAccent = wacc;
                b.FigureCaption = CadTexts["Planter.Water.FigureCaption"];
            }
        }
        b.Notices = [.. notices, .. readOnly]; vm.SetBlock("water-readout", b);
    }

    /// <summary>
    /// Draws a symmetric section about x = 0. The tray floor spans the outer width, and the walls
    /// run from hx to hx plus the wall thickness, e.g. Hx 50 and Wall 3 put the outer faces at ±53.
    /// </summary>
    static Avalonia.Media.Geometry PlanterWaterFigure(PlanterModel model, out Avalonia.Media.Geometry accent) {
        var tray = model.Tray; double hx = tray.Hx, hy = hx + tray.Wall;
        var solid = new List<Vector2[]> { PnRect(-hy, 0, hy, tray.Bottom), PnRect(-hy, tray.Bottom, -hx, tray.H), PnRect(hx, tray.Bottom, hy, tray.H) };
        var solidCut = new List<Vector2[]>();
        var pot = model.Pot;
        // Outer and inner pot radius at height z; a round pot reads its profile chain, any other
        // pot uses half its outer and inner lengths. Only called after the null check below.
        double Ro(double z) => pot!.Round ? pot.Chain!.OuterRadiusAt(z) : pot.Lo / 2;
        double Ri(double z) => pot!.Round ? pot.Chain!.InnerRadiusAt(z) : pot.L / 2;
        if (pot is not null) {
            // Vertical position of the pot's base in tray coordinates.
            double shift = model.PotShift - model.SeatOffset;
            solidCut.Add(PnRect(-Ro(0), shift, Ro(0), shift + pot.Bottom));
            // Each side wall is a quad between the radii at the base top and at the rim, so
            // tapered pots draw as slanted walls.
            solidCut.Add([PnV(-Ro(pot.Bottom), shift + pot.Bottom), PnV(-Ro(pot.Top), shift + pot.Top), PnV(-Ri(pot.Top), shift + pot.Top), PnV(-Ri(pot.Bottom), shift + pot.Bottom)]);
            solidCut.Add([PnV(Ri(pot.Bottom), shift + pot.Bottom), PnV(Ri(pot.Top), shift + pot.Top), PnV(Ro(pot.Top), shift + pot.Top), PnV(Ro(pot.Bottom), shift + pot.Bottom)]);
            if (pot.FootOn) {
                if (pot.Ring is { } fr) {
                    // A ring foot shows as one rectangle on each side, hanging E below the base.
                    solidCut.Add(PnRect(-fr.Outer, shift - pot.E, -fr.Inner, shift));
                    solidCut.Add(PnRect(fr.Inner, shift - pot.E, fr.Outer, shift));
                } else foreach (var f in pot.Feet) solidCut.Add(PnRect(f.Center.Item1 - pot.Fa / 2, shift - pot.E, f.Center.Item1 + pot.Fa / 2, shift));
            }
            // Pot shapes are drawn as solid too, but kept apart in solidCut for subtracting from
            // the water.
            solid.AddRange(solidCut);
        }
        var watered = new List<Vector2[]>();
        var cap = model.Capacity;
        if (cap is not null && cap.H.HasValue) {
            // Water fills the space between the tray walls from the tray floor up to the effective
            // capacity height.
            var region = PnRect(-hx, tray.Bottom, hx, tray.Bottom + cap.Effective);
            // Removes the union of pot shapes so no water is drawn inside the pot or its feet.
            watered.AddRange(solidCut.Count > 0 ? NameplatePlanarGeometry.Difference([region], NameplatePlanarGeometry.Union(solidCut)) : [region]);
        }
        return PnFigure([.. solid], watered, out accent);
    }

    static ViewportDimensionGroupOption[] PlanterDimensionGroups => DimensionGroups("planter", ("auto", "Template.Dim.Group.AutoShort"),
        ("overall", "Planter.Dim.Group.Overall"), ("cavity", "Planter.Dim.Group.Cavity"), ("holes", "Planter.Dim.Group.Holes"), ("fit", "Planter.Dim.Group.Fit"));
    Guid? PlanterDimensionTarget() {
        // While editing, prefers the item keyed "pot", else the first item id, or null when there
        // are none.
        if (_plnEdit is not null) return _plnItemIds!.TryGetValue("pot", out var id) ? id : _plnItemIds!.Values.Cast<Guid?>().FirstOrDefault();
        // Otherwise a target exists only when no other template editor is open and exactly one
        // design item is selected that belongs to a garden.planter part set.
        if (_pcoEdit is null && _plqEdit is null && _hpdEdit is null && _pfrEdit is null && _ffgEdit is null && _pclEdit is null && _pltEdit is null && _shwEdit is null && _tcapEdit is null &&
            _kplEdit is null && _lhkEdit is null && _bgcEdit is null && _tbrEdit is null && _srkEdit is null && _sdhEdit is null && _hphEdit is null && _windEdit is null && _clipEdit is null &&
            _standEdit is null && _lidEdit is null && _penEdit is null && _trayEdit is null && _boxEdit is null && _doorEdit is null && _labelEdit is null && _deskEdit is null && _nameplateEdit is null
            && _selectedDesignItemIds is [var o])
            return _session.FindPartSetByItem(o, true)?.Instance.TemplateId == "garden.planter" ? o : default(Guid?);
        return default(Guid?);
    }
    /// <summary>
    /// While editing, the auto group follows the last edited field group.
    /// </summary>
    string? PlanterAutoGroup => _plnEdit is not null ? _plnLastFieldGroup : "overall";

    /// <summary>The banner that tells why the planter dimensions are not current,
    /// or null when there is nothing to report.</summary>
    string? PlanterDimensionBanner() {
        // Checks run in priority order: an awaited build, then a usable current result with no
        // banner, then a conflict diagnostic, then committed or preview state, and finally
        // building.
        var e = _plnEdit;
        if (e is null) return null;
        if (_plnAwait is not null) return CadTexts["Planter.Dim.Banner.Await"];
        if (e.CanUseCurrentResult) return null;
        if (_plnDiagnostic is not null) return CadTexts["Planter.Dim.Banner.Conflict"];
        if (e.State != TemplateEditState.Building) {
            var c = e.Committed;
            return c is null ? (_plnResult is null ? null : CadTexts["Planter.Dim.Banner.Preview"])
                : CadTexts.Format("Planter.Dim.Banner.Committed", c.ResultVersion);
        }
        return CadTexts["Planter.Dim.Banner.Building"];
    }

    /// <summary>
    /// Wraps at 40 characters.
    /// </summary>
    static string PlanterWrapLabel(string text) => PlantLabelWrapLabel(text, 40);
}
