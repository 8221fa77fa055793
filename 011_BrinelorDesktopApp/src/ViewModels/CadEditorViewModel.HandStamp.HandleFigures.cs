/*
 * Builds the hand-stamp read-outs of the CAD editor's settings panel: the handle block, the
 * contact-path block and the relation summary. It also warms a background evaluation of saved
 * inputs and turns evaluated planar regions into figure geometry. Each Refresh method collects
 * lines, notices and actions from the parameter values and an optional evaluation, appends the
 * caller's read-only notices last, and stores the result with vm.SetBlock under a fixed id. Two
 * fields persist between calls: _hstPathProgress keeps one progress control across path refreshes,
 * and _hstWarmKey stops the same warm-up from starting twice while one is running.
 * HandStampImprintFigure picks outer and inner regions by view name and shifts both by one shared
 * frame, so they line up.
 */
using System.Linq;
using System.Numerics;
using Avalonia.Media;
using Clipper2Lib;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Created on the first path refresh that has relations, then reused, so the same control and
    /// its SetHandStampProgress callback carry over from one rebuild to the next.
    /// </summary>
    private DeskPlateProgress? _hstPathProgress;
    /// <summary>
    /// Key of the warm-up in progress, or null when none is running. WarmHandStamp compares against
    /// it to skip a repeat request, and WarmHandStampAsync clears it only if no newer key has
    /// replaced it.
    /// </summary>
    private string? _hstWarmKey;

    /// Rebuild the handle read-out block in place from the current values
    /// and the evaluated model.
    private void RefreshHandStampHandleBlock(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        HandStampEvaluation? source,
        DeskPlateNotice[] readOnly)
    {
        var lines = new List<DeskPlateLine>();
        var split = HandStampParameterResolver.Split(values);
        // The rule notice is added first and unconditionally, so the block always has at least one
        // notice, even when the handle is off.
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["Design.HandStamp.Handle.Rule"],
                "Design.HandStamp.Handle.Rule")
        };
        // The structure line shows the chosen mode's display name and appears only while the
        // handle is enabled.
        if (HandStampParameterResolver.HandleOn(values))
        {
            lines.Add(new DeskPlateLine(
                CadTexts["Design.HandStamp.Handle.Structure"],
                HandStampChoiceName("hst.mode", HandStampParameterResolver.Mode(values)),
                "Design.HandStamp.Handle.Structure"));
        }

        HandStampModel? model = source?.Model;
        // Flange details need all four conditions: an evaluation, the handle enabled, the values
        // marked joined, and the evaluated spec body joined. If the values and the evaluated spec
        // disagree, joined is false.
        var joined = source is not null
            && HandStampParameterResolver.HandleOn(values)
            && HandStampTemplateDefinition.IsJoined(values)
            && source.Spec.Body.Joined;
        var flangeShown = false;
        if (joined)
        {
            HandStampFlangeConnection? flange = model?.Flange;
            HandStampDims? dims = source?.Dims;
            // If the flange or the dims are missing, flangeShown stays false and the plain-handle
            // branch below runs, even though joined is true.
            if (flange is not null && dims is not null)
            {
                lines.Add(new DeskPlateLine(
                    CadTexts["Design.HandStamp.Handle.FlangeConnect"],
                    CadTexts.Format("Design.HandStamp.Handle.FlangeConnectValue",
                        HstMm3(flange.ConnectedArea), HstMm3(flange.FlangeArea),
                        HandStampParameterResolver.R(flange.Fraction * 100.0, 1)),
                    "Design.HandStamp.Handle.FlangeConnect"));
                lines.Add(new DeskPlateLine(
                    CadTexts["Design.HandStamp.Handle.Flange"],
                    CadTexts.Format("Design.HandStamp.Handle.FlangeValue",
                        Mm(dims.FlangeDiameter), Mm(dims.FlangeThickness),
                        dims.BearingArea is { } f ? HstMm3(f) : "—",
                        Mm(dims.ConeHeight), dims.ConeSteps ?? 0),
                    "Design.HandStamp.Handle.Flange"));
                // Label, stud length and engagement come from static members of HandStampDims, so
                // they are the same for every design; only the clearance comes from the evaluated
                // dims.
                lines.Add(new DeskPlateLine(
                    CadTexts["Design.HandStamp.Handle.Thread"],
                    CadTexts.Format("Design.HandStamp.Handle.ThreadValue",
                        HandStampDims.ThreadLabel, HstMm(HandStampDims.StudLength),
                        HandStampParameterResolver.RoundTrip(2.0), HstMm(HandStampDims.ThreadEngagement),
                        Mm(dims.ThreadClearance)),
                    "Design.HandStamp.Handle.Thread"));
                lines.Add(new DeskPlateLine(
                    CadTexts["Design.HandStamp.Handle.Hole"],
                    CadTexts.Format("Design.HandStamp.Handle.HoleValue",
                        Mm(dims.HoleDiameter), Mm(dims.ChamferDiameter),
                        Mm(dims.HoleDepth), Mm(dims.HoleCeiling)),
                    "Design.HandStamp.Handle.Hole"));
                // The fit line appears only when both the gap and the margin are known, each
                // rounded to three decimals.
                if (dims.ThreadMinimumGap is { } g && dims.ThreadMargin is { } t)
                {
                    lines.Add(new DeskPlateLine(
                        CadTexts["Design.HandStamp.Handle.Fit"],
                        CadTexts.Format("Design.HandStamp.Handle.FitValue",
                            HandStampParameterResolver.R(g, 3), HandStampParameterResolver.R(t, 3),
                            HstMm(0.05)),
                        "Design.HandStamp.Handle.Fit"));
                }
                HandStampHandleConnection? holder = model?.Handle;
                if (holder is not null)
                {
                    lines.Add(new DeskPlateLine(
                        CadTexts["Design.HandStamp.Handle.Size"],
                        CadTexts.Format("Design.HandStamp.Handle.SizeValue",
                            HstMm(holder.Height), HstMm(holder.RootRadius * 2.0),
                            HstMm(holder.GripRadius * 2.0)),
                        "Design.HandStamp.Handle.Size"));
                }
                // source is non-null here because joined requires it. Parts are listed only for
                // more than one member, and a member whose Part is null shows a size of zeros.
                if (source!.Members.Count > 1)
                {
                    lines.Add(new DeskPlateLine(
                        CadTexts["Design.HandStamp.Handle.Parts"],
                        string.Join(CadTexts["Design.HandStamp.Arg.ReadingSeparator"],
                            source.Members.Select(r => CadTexts.Format(
                                "Design.HandStamp.Handle.PartValue",
                                HandStampRoleName(r, true),
                                HstT3(source.Part(r)?.Size ?? [0.0, 0.0, 0.0])))),
                        "Design.HandStamp.Handle.Parts"));
                }

                // Looks up the layers of the member keyed "handle". A missing key or an empty list
                // skips the overhang line.
                IReadOnlyList<HandStampLayer>? handleLayers = model?.MemberLayers
                    .GetValueOrDefault("handle");
                if (handleLayers is not null && handleLayers.Count > 0)
                {
                    var overhang = HandStampOutput.StepOverhang(handleLayers);
                    lines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Handle.Overhang"],
                        CadTexts.Format("Design.HandStamp.Handle.OverhangValue",
                            HstMm3(overhang.Unsupported), HstMm3(overhang.Ledge),
                            overhang.Steps),
                        "Design.HandStamp.Handle.Overhang"));
                }
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts["Design.HandStamp.Handle.Assembly"],
                    "Design.HandStamp.Handle.Assembly"));
                // Marks the flange path as done, so the fallback below does not add a second size
                // line.
                flangeShown = true;
            }
        }
        // Fallback for a handle that is not joined, or joined without flange or dims data.
        if (!flangeShown && HandStampParameterResolver.HandleOn(values))
        {
            HandStampHandleConnection? handle = model?.Handle;
            if (handle is not null)
            {
                // A zero or negative root area gives 0 instead of a division by zero. For example,
                // a connected area of 30 with a root area of 40 gives 75.0.
                var fraction = handle.RootArea > 0.0
                    ? handle.ConnectedArea / handle.RootArea * 100.0 : 0.0;
                lines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Handle.Connect"],
                    CadTexts.Format("Design.HandStamp.Handle.ConnectValue",
                        HstMm3(handle.ConnectedArea), HstMm3(handle.RootArea),
                        HandStampParameterResolver.R(fraction, 1)),
                    "Design.HandStamp.Handle.Connect"));
                lines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Handle.Size"],
                    CadTexts.Format("Design.HandStamp.Handle.SizeValue",
                        HstMm(handle.Height), HstMm(handle.RootRadius * 2.0),
                        HstMm(handle.GripRadius * 2.0)),
                    "Design.HandStamp.Handle.Size"));
                // The whole-part note appears only when the parameters do not split the stamp.
                if (!split)
                {
                    notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                        CadTexts["Design.HandStamp.Handle.WholeNote"],
                        "Design.HandStamp.Handle.WholeNote"));
                }
            }
        }

        var unavailable = !HandStampViewAvailable("split", source);
        var actions = new List<DeskPlateAction>();
        if (joined)
        {
            // The preview command is null when the split view is unavailable, and the disabled
            // text is passed along. The style is "soft" while split is already the active view.
            actions.Add(new DeskPlateAction(CadTexts["Design.HandStamp.Handle.Preview"],
                unavailable is false
                    ? new RelayCommand(() => SetHandStampViewMode("split"))
                    : null,
                "Design.HandStamp.Handle.Preview",
                _hstViewMode == "split" ? "soft" : "ghost",
                CadTexts["Design.HandStamp.Handle.PreviewDisabled"]));
            // The coupon panel adds to these same lists, so it must run before the block is built
            // from them.
            AddHandStampCouponPanel(values, lines, notices, actions);
        }

        // A local function, so the calls above can use it; a null value shows a dash.
        string Mm(double? value) => value is null ? "—" : HstMm(value.Value);

        // The block's own notices come first and the read-only notices after them.
        var block = HstReadout(
            "handle-readout", lines,
            [.. notices, .. readOnly]);
        // Actions are assigned in every case; when not joined the list is empty, which replaces
        // any earlier actions.
        block.Actions = actions;
        vm.SetBlock("handle-readout", block);
    }

    /// Rebuild the contact/path read-out in place from the relation model and
    /// the local checkpoint.
    private void RefreshHandStampPathBlock(
        TemplateSettingsViewModel vm,
        HandStampEvaluation? source,
        DeskPlateNotice[] readOnly)
    {
        // The existing block is reused by id and cleared, so nothing from an earlier refresh
        // remains when relations are now missing.
        var block = HstBlock("path-readout");
        HstClear(block);
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["Design.HandStamp.Path.Rule"],
                "Design.HandStamp.Path.Rule")
        };
        var value = source?.Relations;
        if (value is not null)
        {
            // _hstProgress is a percentage, turned into a 0–1 fraction here, for example 40
            // becomes 0.4.
            var reading = HandStampProcess.PathAt(value, _hstProgress / 100.0);
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts["Design.HandStamp.Path.Overview"],
                    HandStampPathConclusionName(value), "Design.HandStamp.Path.Overview"),
                new(CadTexts["Design.HandStamp.Path.Current"],
                    HandStampRender(HandStampProcess.PathAtText(reading)),
                    "Design.HandStamp.Path.Current"),
                new(CadTexts["Design.HandStamp.Path.Pose"],
                    HandStampPoseNow(reading), "Design.HandStamp.Path.Pose")
            };
            // The status line is added only when HstLayerLine returns one.
            var use = HstLayerLine(source!, "use", "Design.HandStamp.Path.Status");
            if (use is not null)
            {
                lines.Add(use);
            }
            block.Lines = lines;
            // One action per entry of HandStampPathActions; each sets the progress to that entry's
            // dir. An action is highlighted only while the path view is active and the progress
            // equals its dir.
            block.Actions = HandStampPathActions.Select(a => new DeskPlateAction(
                CadTexts.Format("Design.HandStamp.Action.Label",
                    CadTexts["Design.HandStamp.Step." + a.step], a.dir),
                new RelayCommand(() => SetHandStampProgress(a.dir)),
                "Design.HandStamp.Action." + a.step,
                _hstViewMode == "path" && _hstProgress == a.dir ? "soft" : "ghost",
                "")).ToList();
            var progress = _hstPathProgress
                ??= new DeskPlateProgress("Design.HandStamp.Path.Progress", SetHandStampProgress);
            progress.Show(_hstProgress, CadTexts.Format(
                "Design.HandStamp.Path.ProgressLabel", _hstProgress));
            block.Progress = progress;
            // The figure is drawn only for valid input, but the caption is set either way.
            if (!value.InputInvalid)
            {
                HandStampPathFigure(value, block);
            }
            block.FigureCaption = CadTexts["Design.HandStamp.Path.FigureCaption"];
            // Any away hit at the current checkpoint adds a warning.
            if (reading.Away.Count > 0)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                    CadTexts["Design.HandStamp.Path.AwayHit"],
                    "Design.HandStamp.Path.AwayHit"));
            }
        }
        else if (source is not null)
        {
            // An evaluation without relations gets an info note. With no evaluation at all, only
            // the rule and read-only notices remain.
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["Design.HandStamp.Path.None"],
                "Design.HandStamp.Path.None"));
        }

        block.Notices = [.. notices, .. readOnly];
        vm.SetBlock("path-readout", block);
    }

    /// Name of the relation conclusion; an invalid input gets its own text.
    private string HandStampPathConclusionName(HandStampRelationResult rel)
        => rel.InputInvalid
            ? CadTexts["Design.HandStamp.Path.Conclusion.Input"]
            : CadTexts["Design.HandStamp.Path.Conclusion." + rel.Conclusion];

    /// One preformatted line of the path phase at the current checkpoint.
    private string HandStampPoseNow(HandStampPathAt at)
        => at.InputInvalid || at.PhaseAt is not { } ph
            ? CadTexts["Design.HandStamp.Path.PoseInvalid"]
            : CadTexts.Format("Design.HandStamp.Path.PoseValue",
                _hstProgress, CadTexts["Design.HandStamp.Phase." + ph.Phase],
                HandStampPhrase.Fg(ph.Delta),
                at.ZWork is { } z ? HandStampPhrase.Fg(z) : "—");

    /// Rebuild the relation summary in place from the current values and the
    /// evaluated result.
    private void RefreshHandStampSummary(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        HandStampEvaluation? model, bool pending, CadPartSetTemplateInstance? shown)
    {
        var block = HstBlock("summary");
        // With no saved instance the summary has no lines.
        block.Lines = shown is null ? [] : HandStampSummaryLines(shown);
        var notices = new List<DeskPlateNotice>();
        // The expected notice appears only when the current values differ from the shown
        // instance's input. It is a warning unless the model is valid or an evaluation is pending.
        // A null model that is not pending gets a warning with the pending text.
        if (shown is not null && !HandStampSameInput(values, shown))
        {
            var conflict = model is not null && !model.IsValid && !pending;
            notices.Add(new DeskPlateNotice(model is { IsValid: true } || pending
                    ? PpNoticeKind.Info : PpNoticeKind.Warning,
                CadTexts[conflict ? "PenHolder.Panel.Expected.Conflict"
                    : "PenHolder.Panel.Expected.Pending"]
                + (model is { IsValid: true, EnvelopeSize.Count: 3 } && !pending
                    ? CadTexts.Format("PenHolder.Panel.Expected.Value",
                        HstT3(model.EnvelopeSize), shown.ResultVersion)
                    : ""),
                "Design.HandStamp.Summary.Expected"));
        }
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts.Format("PenHolder.Panel.DefaultRule",
                HandStampParameterResolver.R(90.0, 2)),
            "Design.HandStamp.Summary.DefaultRule"));
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["Design.HandStamp.Panel.ReferenceNote"],
            "Design.HandStamp.Summary.Reference"));
        block.Notices = notices;
        // The caption is reset to empty on every refresh.
        block.Caption = "";
        vm.SetBlock("summary", block);
    }

    /// Start the background evaluation on a changed saved input.
    private void WarmHandStamp(CadPartSetTemplateInstance instance)
        => WarmHandStamp(instance, HandStampCurrentDevice());

    private void WarmHandStamp(CadPartSetTemplateInstance instance,
        TorviNia.Geometry.Templates.HandStamp.HandStampDevice device)
    {
        // The evaluator cache key is combined with the result version and the instance id in "N"
        // format (32 hex digits). The same inputs on another instance, or under a new version,
        // still start a warm-up.
        var key = HandStampEvaluator.CacheKey(HandStampSavedInputs(instance), device)
            + "|" + instance.ResultVersion + "|" + instance.InstanceId.ToString("N");
        if (key == _hstWarmKey)
        {
            return;
        }
        _hstWarmKey = key;
        // The task is not awaited; failures of the listed kinds are handled inside
        // WarmHandStampAsync.
        _ = WarmHandStampAsync(instance, device, key);
    }

    /// Evaluate the saved input, then refresh the views that depend on it.
    private async Task WarmHandStampAsync(CadPartSetTemplateInstance instance,
        TorviNia.Geometry.Templates.HandStamp.HandStampDevice device, string key)
    {
        var ok = true;
        try
        {
            await HandStampEvaluator.EvaluateAsync(
                HandStampSavedInputs(instance), device, CancellationToken.None);
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or System.IO.InvalidDataException or ArgumentException)
        {
            ok = false;
        }

        // The key is cleared even after a failure, so the same input can be warmed again later. It
        // is left alone if a newer request has already replaced it.
        if (_hstWarmKey == key)
        {
            _hstWarmKey = null;
        }
        if (!ok)
        {
            return;
        }

        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        // Output labels are refreshed only while the output preview is open and one of its choices
        // belongs to this instance's outputs.
        if (IsCadOutputPreviewOpen
            && _cadOutputChoices.Any(c => instance.Outputs.Any(o => o.ItemId == c.Id)))
        {
            RefreshCadOutputChoiceLabels();
        }
        // Without an active hand-stamp edit, the preview and the panel are not refreshed.
        if (_hstEdit is null)
        {
            return;
        }

        SchedulePreviewRefresh(true);
        RefreshHandStampPanel();
    }

    /// Point as a vector.
    private static Vector2 HstV(double x, double y) => new((float)x, (float)y);

    /// <summary>
    /// Corners run from (x0,y0) through (x1,y0) and (x1,y1) to (x0,y1), one winding around the
    /// rectangle.
    /// </summary>
    private static Vector2[] HstRect(double x0, double y0, double x1, double y1)
        => [HstV(x0, y0), HstV(x1, y0), HstV(x1, y1), HstV(x0, y1)];

    /// Rings of a disclosed planar region: outer plus holes, millimetres.
    internal static IEnumerable<Vector2[]> HandStampRings(Paths64 region)
        => CookieCutterPlanar.ToRings(region)
            .Select(r => r.Select(p => HstV(p.X, p.Y)).ToArray());

    /// Left and top of the figure's bounds, widened by a small margin.
    private static (double Left, double Top) HstFrame(IEnumerable<Vector2[]> all)
    {
        var box = NameplatePlanarGeometry.Bounds(all);
        // The margin is a sixtieth of the larger side, but at least 0.5. For example, a 120-wide
        // box gets 2, and a 20-wide box gets 0.5.
        var pad = Math.Max(0.5, Math.Max(box.Width, box.Height) / 60.0);
        // Left moves out by the margin and Top moves up by it, since Top is the larger y here.
        return (box.Left - pad, box.Top + pad);
    }

    internal static Geometry HandStampImprintFigure(
        HandStampEvaluation result, string view, out Geometry accent)
    {
        var model = result.Model;
        // The work view uses the first FixtureRaise layer's region when there is one, otherwise Q,
        // as every other view does.
        Paths64 outer = view switch
        {
            // The tube is 016's raised fixture layer beside the work face (HandStampLayerKind has no Tube).
            "work" => model.LayersOf(HandStampLayerKind.FixtureRaise) is { Count: > 0 } t
                ? t[0].Region : model.Q,
            _ => model.Q
        };
        // The inner region is the work section for "work", G for "src", and the imprint section
        // for any other name.
        Paths64 inner = view switch
        {
            "work" => HandStampSection.WorkView(result),
            "src" => model.G,
            _ => HandStampSection.Imprint(result)
        };
        var outers = HandStampRings(outer).ToArray();
        var inners = HandStampRings(inner).ToArray();
        // With no rings at all, the accent is empty and a 0.01 square at the origin is returned
        // instead of an empty outer geometry.
        if (outers.Length + inners.Length == 0)
        {
            accent = FigureGeometry([], 0, 0);
            return FigureGeometry([HstRect(0, 0, 0.01, 0.01)], 0, 0);
        }

        // The frame is computed over both ring sets, so the outer figure and the accent share one
        // offset and stay aligned.
        var all = outers.Concat(inners);
        var (left, top) = HstFrame(all);
        accent = FigureGeometry(inners, left, top);
        return FigureGeometry(outers, left, top);
    }
}
