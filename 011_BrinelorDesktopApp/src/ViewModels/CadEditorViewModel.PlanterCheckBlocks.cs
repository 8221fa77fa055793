/*
 * Builds the planter check readouts, the summary block and the style picker for the template
 * settings panel, and warms the planter evaluation cache in the background.
 * RefreshPlanterCheckBlocks fills the status, path, section and pose blocks, plus one record block
 * per evidence kind. Each block is fetched with PlnBlock, reset with PlnClear, filled, then handed
 * back through vm.SetBlock. FillPlanterStyleChoices and WarmPlanterStyleChoicesAsync share
 * _plnStyleWarmKey: the first starts a warm-up for uncached style drafts, and the second clears
 * the key and refills the picker once the inputs still match. WarmPlanter uses its own key so it
 * warms each distinct instance only once.
 */
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PenHolder;
using TorviNia.Geometry.Templates.Planter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    #region
    /// <summary>
    /// Key (input key plus "|" plus device key) of the style warm-up now running, or null when none
    /// is running; a new warm-up starts only when the current key differs from it.
    /// </summary>
    private string _plnStyleWarmKey;

    /// <summary>
    /// Path position that PlanterPathLabel uses for the current-position line; starts at 50.
    /// </summary>
    private int _plnProgress = 50;

    #endregion

    #region PenHolder.Panel

    /// <summary>
    /// Rebuilds every check readout from the current model (source), the displayed instance (shown)
    /// and the parameter values. The source notice is computed once and appended to the status,
    /// path and section blocks, but not to the pose or record blocks.
    /// </summary>
    private void RefreshPlanterCheckBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlanterModel current, bool pending, PlanterModel source,
        CadPartSetTemplateInstance shown)
    {
        var notice = PlanterSourceNotice(current, pending, source, shown, "check");
        DeskPlateNotice[] sourceNotices = notice is null
            ? Array.Empty<DeskPlateNotice>()
            : [notice];
        var raw = PlanterRawInputs();
        var official = PlanterOfficialGeometry();
        // Evidence per kind, keyed ordinally. With no source, every entry is null. When raw inputs
        // or official geometry exist, the state is recomputed by RecordState. Otherwise the record
        // stored on the source is used, and it may be null.
        var records = PlanterTemplateDefinition.EvidenceKinds.ToDictionary(k => k,
            kind => source is null ? null
                : (raw.Count > 0 || official is not null)
                    ? PlanterParameterResolver.RecordState(values, source.Facts,
                        kind, raw, official)
                    : source.Records.GetValueOrDefault(kind),
            StringComparer.Ordinal);

        var status = PlnBlock("status-readout");
        PlnClear(status);
        status.Lines = [.. PlanterStatusLines(source, records, "Design.Planter.Check")];
        // The caption is set only when the source reports a status.
        if (source?.Status is { } stat) status.Caption = PlanterStatusLine(stat, null);
        status.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Planter.Status.Rule"],
                "Design.Planter.Check.Rule"),
            .. sourceNotices
        ];
        vm.SetBlock("status-readout", status);

        var path = PlnBlock("path-readout");
        PlnClear(path);
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["Planter.Path.Rule"],
                "Design.Planter.Path.Rule")
        };
        // Path lines, actions and figure appear only when the source has both a pot and a path
        // plan.
        if (source is { Pot: not null, Path: { } plan })
        {
            // Local alias of the non-null source, used by the action lambdas below.
            var typed = source;
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts["Planter.Path.Current"],
                    PlanterPathLabel(typed, _plnProgress),
                    "Design.Planter.Path.Current"),
                new(CadTexts["Planter.Path.Start"],
                    CadTexts.Format("Planter.Path.StartValue", PnMm(plan.O0)),
                    "Design.Planter.Path.Start")
            };
            // For a blocked plan, the hit line shows progress rounded to two places, the top
            // position, and the distinct part pairs joined by the separator. Progress must have a
            // value whenever Blocked is true.
            if (plan.Blocked)
                lines.Add(new(CadTexts["Planter.Path.Hit"],
                    CadTexts.Format("Planter.Path.HitValue", PlanterParameterResolver.R(plan.Progress!.Value, 2),
                        PnMm3(plan.Top),
                        string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],
                            plan.First.Select(h => PlanterArgumentText(PlanterParameterResolver.Phrase("pair",
                                h.Part, h.With))).Distinct())),
                    "Design.Planter.Path.Hit"));
            else lines.Add(new(CadTexts["Planter.Path.Hit"], CadTexts["Planter.Path.NoHit"],
                "Design.Planter.Path.Hit"));
            // At most three hits are listed. Each automation id uses the line count at the moment
            // it is added. Three earlier lines give Interval.3, then Interval.4 and Interval.5.
            foreach (var hit in plan.Hits.Take(3))
                lines.Add(new(CadTexts.Format("Planter.Path.HitAt",
                    PlanterParameterResolver.R(hit.Source, 2)),
                    PlanterArgumentText(hit.Message),
                    $"Design.Planter.Path.Interval.{lines.Count}"));
            path.Lines = lines;
            // Four fixed actions: exit, mid, seat and out. Each is labelled with its progress
            // rounded to an int; Math.Round rounds halves to even, so 36.5 becomes 36. Clicking an
            // action sets the path progress to that same rounded value.
            path.Actions = [.. new[] { "exit", "mid", "seat", "out" }
                .Select(a => (Id: a, Progress: (int)Math.Round(typed.ActionProgress(a))))
                .Select(a => new DeskPlateAction(CadTexts.Format("Planter.Action.Label",
                        CadTexts["Planter.Arg.action." + a.Id], a.Progress),
                    new RelayCommand(() => SetPlanterProgress(a.Progress)),
                    "Design.Planter.Action." + a.Id, "ghost", ""))];
            // The figure builder also returns the accent colour through its out parameter.
            path.Figure = PlanterPathFigure(plan, out var pathAccent);
            path.FigureAccent = pathAccent;
            path.FigureCaption = CadTexts["Planter.Path.FigureCaption"];
        }
        else if (source is { IsTray: true })
        {
            // A tray source without a pot and path gets only a status detail line, and only if it
            // has a status.
            var typed = source;
            if (typed.Status is { } stat2)
                path.Lines = [new DeskPlateLine(CadTexts["Planter.Path.Current"],
                    PlanterStatusDetail(stat2, "path"),
                    "Design.Planter.Path.Current")];
        }
        path.Notices = [.. notices, .. sourceNotices];
        vm.SetBlock("path-readout", path);

        var section = PlnBlock("section-readout");
        PlnClear(section);
        if (source is { Tray: not null } typed3)
        {
            // Every section plane gets a button. Only the selected plane, while the view is in
            // section mode, uses the "soft" style; all others are "ghost".
            var planes = PlanterGenerator.SectionPlanes(typed3);
            section.Actions = planes.Select(p => new DeskPlateAction(CadTexts["Planter.Section." + p.Id],
                new RelayCommand(() => SetPlanterSection(p.Id)),
                "Design.Planter.Section." + p.Id,
                p.Id == _plnSection && _plnViewMode == "section" ? "soft" : "ghost", "")).ToList();
            var plane = PlanterCurrentPlane(typed3, _plnSection);
            // One line per area in the selected plane. The area's name is shown as a role name for
            // the tray's style, with the plane label and the formatted area.
            section.Lines = [.. PlanterSectionAreas(typed3, plane)
                .Select(a => new DeskPlateLine(PlanterRoleName(a.Name, typed3.Style),
                    CadTexts.Format("Planter.Section.AreaValue",
                        CadTexts["Planter.Section." + plane.Id], PnArea(a.Area)),
                    "Design.Planter.Section.Area." + a.Name))];
            section.Figure = PlanterSectionFigure(typed3, plane, out var sectionAccent);
            section.FigureAccent = sectionAccent;
            section.FigureCaption = PlanterArgumentText(plane.Text);
        }
        section.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Planter.Section.Rule"],
                "Design.Planter.Section.Rule"),
            .. sourceNotices
        ];
        vm.SetBlock("section-readout", section);

        var pose = PlnBlock("pose-readout");
        PlnClear(pose);
        // Pose lines need a displayed instance: one line per output role, then optional
        // manufacturing-status and plate-fit lines.
        if (shown is not null)
        {
            var lines = new List<DeskPlateLine>();
            foreach (var output in shown.Outputs)
                lines.Add(new DeskPlateLine(PlanterRoleName(output.Role, PlanterStyleOf(shown)),
                    PlanterPoseText(shown, output),
                    "Design.Planter.Pose." + output.Role));
            if (source?.Status is { } stat2)
                lines.Add(new DeskPlateLine(CadTexts["Planter.Arg.layerName.mfg"],
                    PlanterStatusDetail(stat2, "mfg"),
                    "Design.Planter.Pose.Device"));
            // The plate line joins the fit sizes. It shows the OK text when Plate is true and
            // otherwise the reason from How.
            if (source?.Plate is { } fit)
                lines.Add(new DeskPlateLine(CadTexts["Planter.Pose.Plate"],
                    CadTexts.Format("Planter.Pose.PlateValue",
                        string.Join(CadTexts["Template.Host.ListSeparator"],
                            fit.Sizes.Select(PnT3)),
                        fit.Plate ? CadTexts["Planter.Pose.PlateOk"]
                            : PlanterArgumentText(fit.How)),
                    "Design.Planter.Pose.Plate"));
            pose.Lines = lines;
        }
        pose.Notices = [new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["Planter.Pose.Rule"], "Design.Planter.Pose.Rule")];
        vm.SetBlock("pose-readout", pose);

        // Linking is offered only when the source is valid, there are no raw inputs, and an edit
        // session exists with zero draft errors. A null _plnEdit fails the pattern, so canLink is
        // false.
        var canLink = source is { IsValid: true } && raw.Count == 0
            && _plnEdit?.DraftErrors is { Count: 0 };
        foreach (var kind in PlanterTemplateDefinition.EvidenceKinds)
        {
            var blockId = kind + "-record";
            var rec = PlnBlock(blockId);
            PlnClear(rec);
            // The "as" block shows only a not-applicable notice when the assembly record does not
            // apply, and skips its lines and actions.
            if (kind == "as" && !PlanterParameterResolver.AssemblyRecordApplies(values))
            {
                rec.Notices = [new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts["Planter.Record.as.na"],
                    "Design.Planter.Record.as.NotApplicable")];
                vm.SetBlock(blockId, rec);
                continue;
            }
            // A record counts as explicit only when the value of kind + ".st" is exactly "rec".
            var explicitRecord = PlanterParameterResolver.E(values, kind + ".st") == "rec";
            // With no evidence for the kind, a placeholder is used: "incomplete" when explicitly
            // recorded, otherwise "unverified".
            var evidence = records[kind] ?? new PlanterEvidence(kind,
                explicitRecord ? "incomplete" : "unverified", [], [], "", null, null);
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts["Planter.Record.Label." + kind],
                    PlanterEvidenceText(evidence, true),
                    "Design.Planter.Record." + kind + ".State")
            };
            if (explicitRecord)
            {
                // The link line is added only when the stored link text is non-empty.
                var link = PlanterParameterResolver.T(values, kind + ".lk");
                if (!string.IsNullOrEmpty(link))
                    lines.Add(new DeskPlateLine(CadTexts["Planter.Evidence.Link"],
                        link,
                        "Design.Planter.Record." + kind + ".LinkInfo"));
            }
            if (explicitRecord)
                lines.Add(new DeskPlateLine(CadTexts["Planter.Evidence.Snapshot"],
                    PlanterArgumentText(PlanterParameterResolver.RecordConditionText(values, kind)),
                    "Design.Planter.Record." + kind + ".Snapshot"));
            // A non-empty previous value adds a line with fixed text; the stored value itself is
            // not shown.
            var previous = PlanterParameterResolver.T(values, kind + ".prev");
            if (!string.IsNullOrEmpty(previous))
                lines.Add(new DeskPlateLine(CadTexts["Planter.Evidence.Prev"],
                    CadTexts["Planter.Evidence.PrevValue"],
                    "Design.Planter.Record." + kind + ".Prev"));
            rec.Lines = lines;
            var actions = new List<DeskPlateAction>();
            // Action set: a non-explicit record gets Link; an explicit record in a stale or
            // incomplete state gets Relink; Unlink is always added. A null command disables a
            // button, with the disabled text passed as the last argument. An explicit, current
            // record therefore shows only Unlink.
            if (!explicitRecord)
                actions.Add(new DeskPlateAction(CadTexts["Planter.Record.LinkAction." + kind],
                    canLink ? new RelayCommand(() => LinkPlanterRecord(kind)) : null,
                    "Design.Planter.Record." + kind + ".Link",
                    "soft",
                    CadTexts["Planter.Evidence.LinkDisabled"]));
            else if (evidence.State is "stale" or "incomplete")
                actions.Add(new DeskPlateAction(CadTexts["Planter.Evidence.Relink"],
                    canLink ? new RelayCommand(() => RelinkPlanterRecord(kind)) : null,
                    "Design.Planter.Record." + kind + ".Relink",
                    "soft",
                    CadTexts["Planter.Evidence.LinkDisabled"]));
            actions.Add(new DeskPlateAction(CadTexts["Planter.Evidence.Unlink"],
                explicitRecord ? new RelayCommand(() => UnlinkPlanterRecord(kind)) : null,
                "Design.Planter.Record." + kind + ".Unlink",
                "ghost",
                CadTexts["Planter.Evidence.UnlinkDisabled"]));
            rec.Actions = actions;
            var recordNotices = new List<DeskPlateNotice>
            {
                new(PpNoticeKind.Info, CadTexts["Planter.Record.Rule." + kind],
                    "Design.Planter.Record." + kind + ".Rule")
            };
            // The relink warning depends only on the evidence state, so a recomputed stale state
            // also triggers it for a non-explicit record.
            if (evidence.State is "stale" or "incomplete")
                recordNotices.Add(new(PpNoticeKind.Warning,
                    CadTexts["Planter.Evidence.RelinkHint"],
                    "Design.Planter.Record." + kind + ".RelinkHint"));
            rec.Notices = recordNotices;
            vm.SetBlock(blockId, rec);
        }
    }

    /// <summary>
    /// Fills the summary block from the displayed instance and adds notices that explain how it
    /// relates to the current input.
    /// </summary>
    private void RefreshPlanterSummary(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values, PlanterModel model,
        bool pending, CadPartSetTemplateInstance shown)
    {
        var summary = PlnBlock("summary");
        summary.Lines = shown is null ? [] : PlanterSummaryLines(shown);
        var summaryNotices = new List<DeskPlateNotice>();
        // The notice appears only when the shown instance was built from different input. Example:
        // a null model with pending false gives a Warning with the Pending text, because neither
        // IsValid pattern matches null. The expected envelope is appended only for a valid model
        // with exactly three envelope sizes and nothing pending.
        if (shown is not null && !PlanterSameInput(values, shown))
            summaryNotices.Add(new DeskPlateNotice(
                model is { IsValid: true } || pending ? PpNoticeKind.Info : PpNoticeKind.Warning,
                CadTexts[model is { IsValid: false } && !pending
                    ? "PenHolder.Panel.Expected.Conflict"
                    : "PenHolder.Panel.Expected.Pending"] + (model is { IsValid: true } && model.EnvelopeSize.Count == 3 && !pending
                    ? CadTexts.Format("PenHolder.Panel.Expected.Value",
                        PnT3(model.EnvelopeSize), shown.ResultVersion)
                    : ""),
                "Design.Planter.Summary.Expected"));
        // The default-rule text receives 90 formatted through R with two places.
        summaryNotices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts.Format("PenHolder.Panel.DefaultRule",
                PlanterParameterResolver.R(90, 2)),
            "Design.Planter.Summary.DefaultRule"));
        summaryNotices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["Planter.Panel.ReferenceNote"],
            "Design.Planter.Summary.Reference"));
        summary.Notices = summaryNotices;
        summary.Caption =
            "";
        vm.SetBlock("summary", summary);
    }

    /// <summary>
    /// Builds one graphic option per style for the style field. Each option is previewed by
    /// evaluating the current values with only the style overridden.
    /// </summary>
    private void FillPlanterStyleChoices(TemplateSettingsViewModel vm)
    {
        if (!vm.Fields.TryGetValue("style", out var field)) return;
        // Current field values are converted to contract values, so each draft differs from the
        // live input only in style.
        var values = vm.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(),
            StringComparer.Ordinal);
        var device = PlanterCurrentDevice();
        var drafts = PlanterTemplateDefinition.Styles.ToDictionary(style => style,
            style => PlanterParameterResolver.Apply(values, new Dictionary<string, TemplateParameterValue> { ["style"] = new TemplateEnumValue(style) }),
            StringComparer.Ordinal);
        // These are the style drafts that pass validation and are not yet cached, despite the
        // variable name; only they are sent to the background warm-up, because only valid drafts
        // are evaluated for a preview below, and the refill after a finished warm-up finds none.
        var invalidDrafts = drafts.Values.Where(draft => !TemplateParameterValidator.Validate(PlanterTemplateDefinition.Definition, draft).Issues.Any()
                && PlanterEvaluator.TryCached(draft, device) is null)
            .ToArray();
        if (invalidDrafts.Length > 0)
        {
            // Repeated refills with the same input and device do not start a second warm-up while
            // one is still pending.
            var warmKey = PlanterParameterResolver.InputKey(values) + "|" + device.Key;
            if (_plnStyleWarmKey != warmKey)
            {
                _plnStyleWarmKey = warmKey;
                // The returned task is kept in _plnStyleWarm; nothing here awaits it.
                _plnStyleWarm = WarmPlanterStyleChoicesAsync(vm, invalidDrafts, warmKey, device);
            }
        }

        field.GraphicOptions = PlanterTemplateDefinition.Styles.Select(style =>
        {
            var draft = drafts[style];
            PlanterModel model = null;
            // A style counts as generated only when its draft passes validation and the evaluation
            // returns a valid model. Invalid drafts are never evaluated here.
            var generated = !TemplateParameterValidator.Validate(PlanterTemplateDefinition.Definition, draft).Issues.Any()
                && (model = PlanterEvaluator.EvaluateCached(draft, device)) is { IsValid: true };
            // The card shows the style's first section (the section block's own figure); none when not generated.
            var preview = generated && model!.Tray is not null && PlanterGenerator.SectionPlanes(model) is { Count: > 0 } planes
                ? PlanterSectionFigure(model, planes[0], out _)
                : null;
            return new TemplateSettingsGraphicOption(style, CadTexts["Planter.Style." + style],
                preview, field.AutomationId + "." + style);
        }).ToList();
        // Called after GraphicOptions is replaced so the field picks up the new options.
        field.RefreshResources();
    }

    /// <summary>
    /// Evaluates the given style drafts on the thread pool to fill the evaluation cache, then
    /// refreshes the picker if its input is unchanged.
    /// </summary>
    private async Task WarmPlanterStyleChoicesAsync(TemplateSettingsViewModel vm,
        IReadOnlyList<Dictionary<string, TemplateParameterValue>> drafts, string key,
        PlanterDevice device)
    {
        try
        {
            await Task.Run(() =>
            {
                foreach (var draft in drafts) PlanterEvaluator.EvaluateCached(draft, device);
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
        }
        // The key is cleared only if it still matches, so a warm-up started later for newer input
        // keeps its key.
        if (_plnStyleWarmKey == key) _plnStyleWarmKey = null;
        // The refill happens only when vm is still the open planter panel and the live values and
        // device produce the same key. Otherwise, results for outdated input do not repaint the
        // picker.
        if (ReferenceEquals(vm, _plnPanel)
            && PlanterParameterResolver.InputKey(PlanterValues()) + "|" + PlanterCurrentDevice().Key == key)
            FillPlanterStyleChoices(vm);
    }

    /// <summary>
    /// Warms the instance for the device currently selected.
    /// </summary>
    private void WarmPlanter(CadPartSetTemplateInstance instance) =>
        WarmPlanter(instance, PlanterCurrentDevice());

    private void WarmPlanter(CadPartSetTemplateInstance instance, PlanterDevice device)
    {
        // The key combines the parameters, the result version, the instance id (the "N" format
        // gives 32 hex digits without hyphens) and the device key. Changing any of them allows a
        // new warm-up.
        var key = PlanterParameterResolver.InputKey(instance.Parameters) + "|" + instance.ResultVersion
            + "|" + instance.InstanceId.ToString("N") + "|" + device.Key;
        if (key == _plnWarmKey) return;
        // The key is stored before the warm-up starts, so a second call with the same key returns
        // early even while the first is still running.
        _plnWarmKey = key;
        WarmPlanterAsync(instance, device, key);
    }
    #endregion
}
