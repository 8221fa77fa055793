/*
 * Builds the flower-frog readout blocks (status, section, pose, summary and one block per evidence
 * kind) for the template settings panel, and warms the device mesh in the background.
 * RefreshFlowerFrogCheckBlocks and RefreshFlowerFrogSummary fill each block and hand it to the
 * settings view model by name. The section block's figures come from the static Fg helpers, which
 * slice model layers or plate rings into float polygons that share one frame. WarmFlowerFrog runs
 * the device evaluation through a fire-and-forget task and, on success, refreshes the viewport,
 * item card, output labels and, with an edit session open, the preview and panel.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using TorviNia.AiClient;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;
using TorviNia.Geometry.Templates.Planter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Key of the warm-up that is still running. It is cleared when that run ends, so duplicates
    /// are skipped only while a run with the same key is in flight.
    /// </summary>
    private string? _ffgWarmKey;

    /// <summary>Writes the whole flower-frog readout (status/check, section, pose,
    /// and the four evidence blocks) in one pass from the same derived model, so
    /// they can never disagree. Displayed from the last successful model while a
    /// re-parameterization is pending; commands stay unavailable until validity is
    /// proven.</summary>
    private void RefreshFlowerFrogCheckBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        FlowerFrogModel? current,
        bool pending,
        FlowerFrogModel? source,
        CadPartSetTemplateInstance? shown)
    {
        // The pending notice, if any, is shared by the status and section blocks as their last
        // notice; readOnly holds it as a zero- or one-element array for spreading.
        DeskPlateNotice? pendingNotice = FlowerFrogSourceNotice(current, pending, source, shown, "check");
        DeskPlateNotice[] readOnly = pendingNotice is null ? [] : [pendingNotice];

        Dictionary<string, string> raw = FlowerFrogRawInputs();
        IReadOnlyDictionary<string, string>? official = FlowerFrogOfficialGeometry();
        // Evidence per kind: null with no source model. With no raw inputs and no official
        // geometry, the record already stored on the source is reused; otherwise the state is
        // recomputed from the current values and facts.
        Dictionary<string, FlowerFrogEvidence?> evidence2 = FlowerFrogTemplateDefinition.EvidenceKinds.ToDictionary(
            kind => kind,
            kind => source is null
                ? (FlowerFrogEvidence?)null
                : (raw.Count <= 0 && official is null
                    ? source.Records.GetValueOrDefault(kind)
                    : FlowerFrogParameterResolver.RecordState(values, source.Facts, kind, raw, official)),
            StringComparer.Ordinal);

        DeskPlateBlockViewModel status = FfgBlock("status-readout");
        FfgClear(status);
        status.Lines =
        [
            .. FlowerFrogStatusLines(source, evidence2, "Design.FlowerFrog.Check"),
        ];
        // The caption is set only when the model has a status; otherwise it keeps whatever
        // FfgClear left.
        FlowerFrogStatus? st = source?.Status;
        if (st is not null)
        {
            status.Caption = FlowerFrogStatusLine(st);
        }

        status.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["FlowerFrog.Status.Rule"], "Design.FlowerFrog.Check.Rule"),
            .. readOnly,
        ];
        vm.SetBlock("status-readout", status);

        DeskPlateBlockViewModel section = FfgBlock("section-readout");
        FfgClear(section);
        // Section controls and figure exist only for a drawable model; otherwise the block shows
        // just its rule notice and any pending notice.
        if (source is not null && source.Drawable)
        {
            FlowerFrogModel model = source;
            IReadOnlyList<FlowerFrogSectionPlane> planes = FlowerFrogGenerator.SectionPlanes(model);
            // One action per section plane. The plane is shown as active ("soft") only when it is
            // the chosen plane and the view mode is "section"; every other plane gets "ghost".
            section.Actions =
            [
                .. planes.Select(p => new DeskPlateAction(
                CadTexts["FlowerFrog.Section." + p.Id],
                new RelayCommand(() => SetFlowerFrogSection(p.Id)),
                "Design.FlowerFrog.Section." + p.Id,
                tone: p.Id == _ffgSection && _ffgViewMode == "section" ? "soft" : "ghost",
                reason: "")),
            ];
            FlowerFrogSectionPlane picked = FlowerFrogCurrentPlane(model, _ffgSection);
            section.Lines =
            [
                new DeskPlateLine(CadTexts["FlowerFrog.Section.Current"],
                CadTexts.Format("FlowerFrog.Section.Note." + picked.Id, FgMm(picked.At)),
                "Design.FlowerFrog.Section.Current"),
            ];
            // Horizontal planes show the top-down plate figure; other planes cut the body along y
            // = picked.D. The accent variable is declared in the first branch and assigned in
            // whichever branch runs.
            section.Figure = picked.Horizontal
                ? FlowerFrogTopFigure(model, out Geometry? accent)
                : FlowerFrogAxialFigure(model, picked.D, out accent);
            section.FigureAccent = accent;
            section.FigureCaption = CadTexts["FlowerFrog.Section.FigureCaption"];
        }

        section.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["FlowerFrog.Section.Rule"], "Design.FlowerFrog.Section.Rule"),
            .. readOnly,
        ];
        vm.SetBlock("section-readout", section);

        DeskPlateBlockViewModel pose = FfgBlock("pose-readout");
        FfgClear(pose);
        if (shown is not null)
        {
            List<DeskPlateLine> lines = [];
            foreach (CadPartSetTemplateOutput role in shown.Outputs)
            {
                lines.Add(new DeskPlateLine(
                    FlowerFrogRoleName(role.Role, FlowerFrogStyleOf(shown)),
                    FlowerFrogPoseText(shown, role),
                    "Design.FlowerFrog.Pose." + role.Role));
            }

            // The overhang line appears only for the "bottom" pose. A null overhang from the
            // generator shows the no-overhang text instead of a number.
            if (source is not null && FlowerFrogParameterResolver.E(values, "o.pose") == "bottom")
            {
                lines.Add(new DeskPlateLine(
                    CadTexts["FlowerFrog.Pose.Overhang"],
                    FlowerFrogGenerator.Overhang(source) is { } overhang
                        ? CadTexts.Format("FlowerFrog.Pose.OverhangValue", FgMm(overhang))
                        : CadTexts["FlowerFrog.Pose.OverhangNone"],
                    "Design.FlowerFrog.Pose.Overhang"));
            }

            if (source?.Status is { } deviceStatus)
            {
                lines.Add(new DeskPlateLine(
                    UiTexts["FlowerFrog.Arg.layer.mfg"],
                    FlowerFrogStatusDetail(deviceStatus, "mfg"),
                    "Design.FlowerFrog.Pose.Device"));
            }

            pose.Lines = lines;
        }

        pose.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["FlowerFrog.Pose.Rule"], "Design.FlowerFrog.Pose.Rule"),
        ];
        vm.SetBlock("pose-readout", pose);

        // All four evidence blocks from the same model: Link appears on unlinked
        // records, Relink on stale or incomplete ones, and Unlink stays addressable
        // on linked records so unsafe states remain inspectable.
        bool canWrite = source is { IsValid: true } && raw.Count == 0 && _ffgEdit?.DraftErrors is { Count: 0 };
        foreach (string kind in FlowerFrogTemplateDefinition.EvidenceKinds)
        {
            string block = kind + "-record";
            DeskPlateBlockViewModel record = FfgBlock(block);
            FfgClear(record);
            // A record counts as linked only when its ".st" value is exactly "rec".
            bool linked = FlowerFrogParameterResolver.E(values, kind + ".st") == "rec";
            // Without computed evidence, a placeholder is used: "incomplete" for a linked record
            // and "unverified" for an unlinked one, with empty lists and text.
            FlowerFrogEvidence evidence = evidence2[kind] ?? new FlowerFrogEvidence(
                    kind,
                    linked ? "incomplete" : "unverified",
                    [],
                    [],
                    "",
                    "",
                    null);
            List<DeskPlateLine> lines =
            [
                new DeskPlateLine(
                    CadTexts["FlowerFrog.Record.Label." + kind],
                    FlowerFrogEvidenceText(evidence, full: true),
                    "Design.FlowerFrog.Record." + kind + ".State"),
            ];
            if (linked)
            {
                if (FlowerFrogParameterResolver.T(values, kind + ".lk") is { Length: > 0 } info)
                {
                    lines.Add(new DeskPlateLine(
                        CadTexts["FlowerFrog.Evidence.Link"],
                        info,
                        "Design.FlowerFrog.Record." + kind + ".LinkInfo"));
                }

                lines.Add(new DeskPlateLine(
                    CadTexts["FlowerFrog.Evidence.Snapshot"],
                    FlowerFrogArgumentText(
                        FlowerFrogParameterResolver.RecordConditionText(values,
                            kind)),
                    "Design.FlowerFrog.Record." + kind + ".Snapshot"));
            }

            // The previous-link line shows fixed text whenever any ".prev" value is stored; the
            // stored value itself is not displayed.
            if (FlowerFrogParameterResolver.T(values, kind + ".prev") is { Length: > 0 })
            {
                lines.Add(new DeskPlateLine(
                    CadTexts["FlowerFrog.Evidence.Prev"],
                    CadTexts["FlowerFrog.Evidence.PrevValue"],
                    "Design.FlowerFrog.Record." + kind + ".Prev"));
            }

            record.Lines = lines;

            List<DeskPlateAction> recordActions = [];
            // At most one of Link or Relink is offered: Link for unlinked records, Relink for
            // linked records whose state is stale or incomplete. Either one carries a null command
            // with its reason text when writes are blocked.
            if (!linked)
            {
                recordActions.Add(new DeskPlateAction(
                    CadTexts["FlowerFrog.Record.LinkAction." + kind],
                    canWrite ? new RelayCommand(() => LinkFlowerFrogRecord(kind)) : null,
                    "Design.FlowerFrog.Record." + kind + ".Link",
                    tone: "soft",
                    reason: CadTexts["FlowerFrog.Evidence.LinkDisabled"]));
            }
            else if (evidence.State is "stale" or "incomplete")
            {
                recordActions.Add(new DeskPlateAction(
                    CadTexts["FlowerFrog.Evidence.Relink"],
                    canWrite ? new RelayCommand(() => RelinkFlowerFrogRecord(kind)) : null,
                    "Design.FlowerFrog.Record." + kind + ".Relink",
                    tone: "soft",
                    reason: CadTexts["FlowerFrog.Evidence.LinkDisabled"]));
            }

            // Unlink is always added, but it gets a command only for linked records, so unlinked
            // ones show it without one.
            recordActions.Add(new DeskPlateAction(
                CadTexts["FlowerFrog.Evidence.Unlink"],
                linked ? new RelayCommand(() => UnlinkFlowerFrogRecord(kind)) : null,
                "Design.FlowerFrog.Record." + kind + ".Unlink",
                tone: "ghost",
                reason: CadTexts["FlowerFrog.Evidence.UnlinkDisabled"]));

            record.Actions = recordActions;

            List<DeskPlateNotice> recordNotices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["FlowerFrog.Record.Rule." + kind], "Design.FlowerFrog.Record." + kind + ".Rule"),
            ];
            // The relink warning follows the evidence state alone, whether the record is linked or
            // not.
            if (evidence.State is "stale" or "incomplete")
            {
                recordNotices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["FlowerFrog.Evidence.RelinkHint"], "Design.FlowerFrog.Record." + kind + ".RelinkHint"));
            }

            record.Notices = recordNotices;

            vm.SetBlock(block, record);
        }
    }

    /// <summary>Descriptor dimensions + the device expected-result must-read block.</summary>
    private void RefreshFlowerFrogSummary(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        FlowerFrogModel? model,
        bool pending,
        CadPartSetTemplateInstance? shown)
    {
        DeskPlateBlockViewModel summary = FfgBlock("summary");
        // The summary block is not run through FfgClear; its lines, notices and caption are each
        // overwritten here.
        summary.Lines = shown is null ? [] : FlowerFrogSummaryLines(shown);
        List<DeskPlateNotice> notices = [];
        if (shown is not null)
        {
            // The expected-result notice appears only when the shown instance was built from
            // inputs other than the current ones.
            bool outputCurrent = FlowerFrogSameInput(values, shown);
            if (!outputCurrent)
            {
                // The notice is Info when the model is valid or a change is pending, and Warning
                // otherwise, including when there is no model. Conflict text is used only for an
                // existing invalid model with nothing pending. The envelope and result version are
                // appended only for a valid, settled model with exactly three envelope dimensions.
                notices.Add(new DeskPlateNotice(
                    (model is not null && model.IsValid) || pending ? PpNoticeKind.Info : PpNoticeKind.Warning,
                    CadTexts[model is not null && !model.IsValid && !pending ? "PenHolder.Panel.Expected.Conflict" : "PenHolder.Panel.Expected.Pending"]
                    + (model is not null && model.IsValid && model.EnvelopeSize.Count == 3 && !pending
                        ? CadTexts.Format("PenHolder.Panel.Expected.Value", FgT3(model.EnvelopeSize), shown.ResultVersion)
                        : ""),
                    "Design.FlowerFrog.Summary.Expected"));
            }
        }

        notices.Add(new DeskPlateNotice(
            PpNoticeKind.Info,
            CadTexts.Format("PenHolder.Panel.DefaultRule", FlowerFrogParameterResolver.R(90, 2)),
            "Design.FlowerFrog.Summary.DefaultRule"));
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["FlowerFrog.Panel.ReferenceNote"], "Design.FlowerFrog.Summary.Reference"));
        summary.Notices = notices;
        // The caption is reset to empty so no earlier caption remains on this block.
        summary.Caption = "";
        vm.SetBlock("summary", summary);
    }

    /// <summary>Produce the coalesced device mesh off the UI thread, for status +
    /// the readout/viewport. Keyed on input+version+device so an identical
    /// re-request is free; it never writes instance outputs.</summary>
    private void WarmFlowerFrog(CadPartSetTemplateInstance instance)
    {
        // Uses the device currently selected in the editor.
        WarmFlowerFrog(instance, FlowerFrogCurrentDevice());
    }

    private void WarmFlowerFrog(CadPartSetTemplateInstance instance, FlowerFrogDevice device)
    {
        // The key joins the input key, result version, instance id (32 hex digits from the "N"
        // format) and device key with "|". A change in any of them starts a new warm-up.
        string key = FlowerFrogParameterResolver.InputKey(instance.Parameters)
            + "|" + instance.ResultVersion + "|" + instance.InstanceId.ToString("N") + "|" + device.Key;
        if (key == _ffgWarmKey)
        {
            return;
        }

        _ffgWarmKey = key;
        // The task is discarded; the result is handled inside WarmFlowerFrogAsync.
        _ = WarmFlowerFrogAsync(instance, device, key);
    }

    private async Task WarmFlowerFrogAsync(CadPartSetTemplateInstance instance, FlowerFrogDevice device, string key)
    {
        bool ok = true;
        try
        {
            // The evaluation runs on the thread pool. Only the three listed exception types count
            // as a failure; other exceptions are not caught here.
            await Task.Run(() => FlowerFrogEvaluator.EvaluateCached(instance.Parameters, device));
        }
        catch (Exception exc) when (exc is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            ok = false;
        }

        // The key is cleared only if no newer request replaced it, so a newer in-flight run keeps
        // its duplicate guard.
        if (_ffgWarmKey == key)
        {
            _ffgWarmKey = null;
        }

        // A failed evaluation changes nothing on screen.
        if (!ok)
        {
            return;
        }

        // Newly available device status/envelope dimensions become truthful
        // immediately, without changing which readout panel is active; and any
        // already-open productized preview re-derives its labels from the same
        // model so the measured size and fit state appear after mesh warm-up.
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        // Output labels are refreshed only when the preview is open and at least one of its
        // choices is one of this instance's output items.
        if (IsCadOutputPreviewOpen && _cadOutputChoices.Any(c =>
                instance.Outputs.Any(o => o.ItemId == c.Id)))
        {
            RefreshCadOutputChoiceLabels();
        }

        // The preview and panel refresh only with an edit session open.
        if (_ffgEdit is null)
        {
            return;
        }

        SchedulePreviewRefresh(
            true);
        RefreshFlowerFrogPanel();
    }

    // ───── section view (descriptor figures) ─────

    private static System.Numerics.Vector2 FgV(double x, double y) => new((float)x, (float)y);

    /// <summary>
    /// Corners in order (x0,y0), (x1,y0), (x1,y1), (x0,y1). FgRect(0, 0, 1, 1) is the unit-square
    /// placeholder for otherwise empty figures.
    /// </summary>
    private static System.Numerics.Vector2[] FgRect(double x0, double y0, double x1, double y1)
        => [FgV(x0, y0), FgV(x1, y0), FgV(x1, y1), FgV(x0, y1)];

    // The X positions (mm) where the line y = y0 crosses the region's rings, ascending, so they
    // pair up as entry and exit for FlowerFrogCut. An edge counts when its ends lie on opposite
    // sides of the line (the lower end included), so a vertex on the line is counted once.
    private static List<double> FgCut(Clipper2Lib.Paths64 region, double y0)
    {
        var xs = new List<double>();
        foreach (var path in region)
        {
            var ring = PlanterPlanar.Ring(path);
            // Standard ring walk: j starts at the last vertex, so each edge is visited once, the
            // closing edge included.
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                var (a, b) = (ring[j], ring[i]);
                // The crossing test means a.Y differs from b.Y, so the division is never by zero.
                // For the square (0,0),(10,0),(10,10),(0,10) and y0 = 5, the crossings are x = 10
                // and x = 0, which sort to [0, 10].
                if ((a.Y <= y0) != (b.Y <= y0))
                    xs.Add(a.X + (y0 - a.Y) * (b.X - a.X) / (b.Y - a.Y));
            }
        }
        xs.Sort();
        return xs;
    }

    private static System.Numerics.Vector2[] FgRing(IEnumerable<(double X, double Y)> ring)
        => [.. ring.Select(p => FgV(p.X, p.Y))];

    private static (double Left, double Top) FgFrame(IEnumerable<System.Numerics.Vector2[]> all)
    {
        NameplateRectangle bounds = NameplatePlanarGeometry.Bounds(all);
        // The padding is 1/60 of the larger side, with a floor of 0.5. A 120 mm wide figure gets 2
        // mm; anything under 30 mm gets 0.5.
        double pad = Math.Max(0.5, Math.Max(bounds.Width, bounds.Height) / 60d);
        return (bounds.Left - pad, bounds.Top + pad);
    }

    private static Geometry FgFigure(System.Numerics.Vector2[][] main, IReadOnlyList<System.Numerics.Vector2[]> marks, out Geometry accent)
    {
        (double left, double top) = FgFrame([.. main, .. marks]);
        // Marks are merged into one union before conversion; with no marks the accent is built
        // from an empty set.
        accent = FigureGeometry(marks.Count > 0 ? NameplatePlanarGeometry.Union(marks) : [], left, top);
        return FigureGeometry(main, left, top);
    }

    private static Geometry FlowerFrogTopFigure(FlowerFrogModel model, out Geometry accent)
    {
        // The plate's solid outlines form the main figure.
        System.Numerics.Vector2[][] solid = [.. Brinelor.Desktop.App.Services.FlowerFrogCoverGeometry.Solids(model)];
        List<System.Numerics.Vector2[]> rings = [];
        FlowerFrogPlate? plate = model.Plate;
        // Accent rings are drawn only when the ring is on and both the outer and inner shapes
        // exist.
        if (plate is { RingOn: true, RingO: { } outer, RingI: { } inner })
        {
            // Band width grows with plate.D, with a floor of 0.15. A D of 80 gives 0.5; any D
            // under 24 gets 0.15.
            double inset = Math.Max(0.15, plate.D / 160d);
            foreach (FlowerFrogShape raw in new FlowerFrogShape[] { outer, inner })
            {
                // A shape whose offset returns null gets no accent band; the other shape is still
                // processed.
                FlowerFrogShape? rebuilt = TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogShapes.Offset(raw, inset);
                if (rebuilt is null)
                {
                    continue;
                }

                // The band is the part of the shape's 96-segment polygon that lies outside the
                // polygon of its offset copy.
                rings.AddRange(NameplatePlanarGeometry.Difference([FgRing(TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogShapes.Polygon(raw, cavity: false, segments: 96))], [FgRing(TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogShapes.Polygon(rebuilt, cavity: false, segments: 96))]));
            }
        }

        // Falls back to the unit square so the frame and figure are never built from nothing.
        if (solid.Length == 0)
        {
            solid = [FgRect(0, 0, 1, 1)];
        }

        return FgFigure(solid, rings, out accent);
    }

    private static Geometry FlowerFrogAxialFigure(FlowerFrogModel model, double y0, out Geometry accent)
    {
        List<System.Numerics.Vector2[]> main = [];
        List<System.Numerics.Vector2[]> rings = [];
        FlowerFrogMember? body = model.Member("body");
        if (body is not null)
        {
            // Layers whose top Z1 is at or below zero (within 1e-9) go to the accent, and all
            // higher layers go to the main figure.
            foreach (PlanterLayer layer in body.Solid.Layers)
            {
                (layer.Z1 <= 1e-9 ? rings : main).AddRange(FlowerFrogCut(layer, y0));
            }
        }

        // With no main slabs, the first accent slab, or else the unit square, stands in so the
        // figure is never empty.
        if (main.Count == 0)
        {
            main.Add(rings.Count > 0 ? rings[0] : FgRect(0, 0, 1, 1));
        }

        return FgFigure([.. main], rings, out accent);
    }

    /// <summary>Segment ∩ layer, at most one slab per span; spans of no width
    /// yield nothing.</summary>
    private static IEnumerable<System.Numerics.Vector2[]> FlowerFrogCut(PlanterLayer layer, double y0)
    {
        // Crossings at the layer bottom come from Region0 and at the top from Region1. The same
        // list is reused when both regions are the same object.
        List<double> bottom = FgCut(layer.Region0, y0);
        List<double> top = ReferenceEquals(layer.Region0, layer.Region1) ? bottom : FgCut(layer.Region1, y0);
        // Slabs are tapered only when top and bottom have the same number of crossings. Otherwise
        // each slab is a rectangle of the bottom span from Z0 to Z1.
        bool trapezoid = top.Count == bottom.Count;
        // Crossings are taken in entry/exit pairs; with an odd count, the last one is left
        // unpaired and dropped.
        for (int i = 0; i + 1 < bottom.Count; i += 2)
        {
            if (bottom[i + 1] - bottom[i] <= 1e-6)
            {
                continue;
            }

            // For bottom [0, 10] and top [2, 8], the slab is (0,Z0), (10,Z0), (8,Z1), (2,Z1). Only
            // bottom spans are checked for width; top spans are used as they are.
            yield return trapezoid
                ? [FgV(bottom[i], layer.Z0), FgV(bottom[i + 1], layer.Z0), FgV(top[i + 1], layer.Z1), FgV(top[i], layer.Z1)]
                : FgRect(bottom[i], layer.Z0, bottom[i + 1], layer.Z1);
        }
    }
}
