/*
 * Builds the toothbrush rack side panel of the CAD editor: summary lines, a printer-fit text, size
 * group labels, the header with its member chips, and the issue and tip blocks.
 * RefreshToothbrushRackPanel is the entry point. It chooses which model to read from, either the
 * current draft or the cached model of the last shown result, fills the shared _tbrHeader, and
 * then passes the same values to the issue, brush, hole, tray and summary refreshers. State is
 * shared through the _tbr fields and _previewBuildVolume. Every visible string comes from CadTexts
 * keys, many built by appending status codes or role names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// The first line gives the overall envelope, the output count and the result version. Each
    /// output then adds a line with its own role extents, its revision (1 when none is set) and its
    /// pose text. Status rows follow only when a cached model exists, and the print, 90 mm default
    /// and real-world rows always close the list.
    /// </summary>
    internal IReadOnlyList<DeskPlateLine> ToothbrushRackSummaryLines(CadPartSetTemplateInstance shown)
    {
        // TryCached can return null, and in that case every status row below is skipped.
        var model = ToothbrushRackParameterResolver.TryCached(shown.Parameters);
        var measurements = shown.Measurements;
        // With more than one output the first row is labelled as an assembly, otherwise as a
        // single printed part.
        var assembly = shown.Outputs.Count > 1;
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts[assembly ? "ToothbrushRack.Summary.Assembly" : "ToothbrushRack.Summary.Printed"],
                CadTexts.Format("ToothbrushRack.Summary.PrintedValue", TbrT3([measurements.GetValueOrDefault("env.x"), measurements.GetValueOrDefault("env.y"), measurements.GetValueOrDefault("env.z")]), shown.Outputs.Count, shown.ResultVersion),
                "Design.ToothbrushRack.Summary.Printed")
        };
        foreach (var output in shown.Outputs)
        {
            lines.Add(new(CadTexts.Format("ToothbrushRack.Summary.Member", ToothbrushRackRoleName(output.Role)),
                CadTexts.Format("ToothbrushRack.Summary.MemberValue",
                    TbrT3([measurements.GetValueOrDefault(output.Role + ".x"), measurements.GetValueOrDefault(output.Role + ".y"), measurements.GetValueOrDefault(output.Role + ".z")]),
                    output.Revision ?? 1,
                    ToothbrushRackPoseText(shown, output)),
                "Design.ToothbrushRack.Summary.Member." + output.Role));
        }
        var st = model?.Status;
        if (st is not null)
        {
            lines.Add(new(CadTexts["ToothbrushRack.Status.Structure"], CadTexts["ToothbrushRack.Status.Structure." + st.Structure], "Design.ToothbrushRack.Status.Structure"));
            lines.Add(new(CadTexts["ToothbrushRack.Status.Pass"], ToothbrushRackStatusText("Pass", st.Pass, st.PassWhy), "Design.ToothbrushRack.Status.Pass"));
            lines.Add(new(CadTexts["ToothbrushRack.Status.Heads"], ToothbrushRackStatusText("Heads", st.Heads, st.HeadsWhy), "Design.ToothbrushRack.Status.Heads"));
            var wk = ToothbrushRackWaterKind(shown);
            lines.Add(new(CadTexts["ToothbrushRack.Status." + wk], ToothbrushRackStatusText(wk, st.Water, st.WaterWhy), "Design.ToothbrushRack.Status.Water"));
            // A fit value of "na" suppresses the fit row entirely.
            if (st.Fit != "na")
            {
                lines.Add(new(CadTexts["ToothbrushRack.Status.Fit"], CadTexts["ToothbrushRack.Status.Fit." + st.Fit], "Design.ToothbrushRack.Status.Fit"));
            }
        }
        lines.Add(new(CadTexts["ToothbrushRack.Status.Print"], ToothbrushRackDeviceText(shown), "Design.ToothbrushRack.Status.Print"));
        // Checks each envelope axis against 90 with a 0.000001 tolerance, so rounding noise at
        // exactly 90 still counts as within. For example, 90 × 60 × 45 fits, while 91 on any one
        // axis reports over.
        var fits = new[] { "env.x", "env.y", "env.z" }.All(k => measurements.GetValueOrDefault(k) <= 90.000001);
        lines.Add(new(CadTexts["PenHolder.Panel.Judge.Default"], fits ? CadTexts.Format("PenHolder.Panel.Judge.DefaultYes", ToothbrushRackParameterResolver.R(90)) : CadTexts.Format("PenHolder.Panel.Judge.DefaultOver", ToothbrushRackParameterResolver.R(90)), "Design.ToothbrushRack.Summary.Default"));
        lines.Add(new(CadTexts["ToothbrushRack.Status.Real"], CadTexts["ToothbrushRack.Status.Real.unverified"], "Design.ToothbrushRack.Status.Real"));
        return lines;
    }

    /// <summary>
    /// For each output this compares its extents with the preview build volume, both as placed and
    /// turned a quarter turn on the bed (x against depth, y against width, height unchanged). Every
    /// piece's verdict is then joined after the printer name and volume.
    /// </summary>
    private string ToothbrushRackDeviceText(CadPartSetTemplateInstance shown)
    {
        var volume = _previewBuildVolume;
        var measurements = shown.Measurements;
        var fits = new List<string>();
        foreach (var output in shown.Outputs)
        {
            var extents = new[] { measurements.GetValueOrDefault(output.Role + ".x"), measurements.GetValueOrDefault(output.Role + ".y"), measurements.GetValueOrDefault(output.Role + ".z") };
            var over = new[] { extents[0] - volume.Width, extents[1] - volume.Depth, extents[2] - volume.Height };
            // Example: a 200×100×50 part on a 150×250×200 volume is over by 50 in width as placed,
            // but turned it gives -50, -50, -150. It therefore fits and is reported as fitting.
            var flat = new[] { extents[1] - volume.Width, extents[0] - volume.Depth, over[2] };
            // The turned placement is used only when it fits on every axis. Otherwise the upright
            // overshoot is kept for the excess list.
            if (flat.All(v => v <= 0.000001))
            {
                over = flat;
            }
            var name = ToothbrushRackRoleName(output.Role);
            if (over.All(v => v <= 0.000001))
            {
                fits.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceFits", name));
                continue;
            }
            var axes = new[] { CadTexts["PenHolder.Panel.Axis.W"], CadTexts["PenHolder.Panel.Axis.D"], CadTexts["PenHolder.Panel.Axis.H"] };
            // Lists only the axes with positive overshoot, labelled W, D or H by index, each with
            // its millimetre amount.
            var excess = string.Join(CadTexts["Template.Host.ListSeparator"],
                over.Select((v, i) => (Value: v, Axis: i)).Where(p => p.Value > 0.000001)
                    .Select(p => CadTexts.Format("PenHolder.Panel.Judge.Excess", axes[p.Axis], TbrMm(p.Value))));
            fits.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceOver", name, excess));
        }
        return CadTexts.Format("LiddedBox.Panel.Judge.DeviceValue", PreviewPrinterDisplayName, ToothbrushRackParameterResolver.R(volume.Width), ToothbrushRackParameterResolver.R(volume.Depth), ToothbrushRackParameterResolver.R(volume.Height), string.Join(CadTexts["Template.Host.ListSeparator"], fits));
    }

    /// <summary>
    /// Relabels every "size" group across all tabs: "cells" style gets the cells wording and any
    /// other style the holes wording.
    /// </summary>
    private void RefreshToothbrushRackGroupLabels(TemplateSettingsViewModel vm)
    {
        var style = ToothbrushRackParameterResolver.Form(ToothbrushRackValues());
        foreach (var g in vm.Tabs.SelectMany(t => t.Groups).Where(g => g.Id == "size"))
        {
            g.Label = CadTexts[style == "cells" ? "ToothbrushRack.Group.SizeCells" : "ToothbrushRack.Group.SizeHoles"];
        }
    }

    private void RefreshToothbrushRackPanel()
    {
        // Returns without touching anything unless the rack panel is the one currently shown and
        // an edit session exists.
        if (_tbrPanel is null || _tbrPanel != TemplateSettings || _tbrEdit is null)
        {
            return;
        }
        var vm = _tbrPanel;
        var edit = _tbrEdit;
        var values = ToothbrushRackValues();
        var (draftModel, evaluating) = ToothbrushRackModelFor(values);
        // The latest result takes priority over the committed one.
        var shown = _tbrResult ?? edit.Committed;
        var source = shown is null ? null : ToothbrushRackParameterResolver.TryCached(shown.Parameters);
        var hasDraftErrors = edit.DraftErrors.Count > 0;
        // The draft model is used only when it has no draft errors, has geometry, is drawable, is
        // not evaluating and has no C-FIELD issue. Failing that, the shown result's cached model
        // is used. Failing that, a draft with geometry is still accepted even if it is not
        // drawable, and otherwise the model is null.
        var model = !hasDraftErrors && draftModel is not null && draftModel.HasGeometry && draftModel.Drawable && !evaluating &&
                    draftModel.Issues.All(i => i.Code != "C-FIELD")
            ? draftModel
            : (source ?? (!hasDraftErrors && draftModel is not null && draftModel.HasGeometry && !evaluating ? draftModel : null));
        // When the draft is in error and the shown result's model is not cached yet, the cache is
        // warmed so a later refresh can read it.
        if (edit.DraftErrors.Count > 0 && shown is not null && source is null)
        {
            WarmToothbrushRack(shown.Parameters);
        }
        var form = ToothbrushRackParameterResolver.E(values, "style");
        // State text priority is blocked first, then evaluating, then the edit state. A settled
        // state shows valid or failed depending on whether the current result can be used.
        var _TbrRead = CadTexts[_tbrBlocked is not null ? "DeskPlate.State.Blocked" : evaluating ? "ToothbrushRack.State.Evaluating" : edit.State switch
        {
            TemplateEditState.Building => "DeskPlate.State.Building",
            TemplateEditState.Invalid => "Template.Host.State.Invalid",
            TemplateEditState.Draft when edit.DraftErrors.Count > 0 => "DeskPlate.State.Uncommitted",
            TemplateEditState.Draft => "DeskPlate.State.Pending",
            TemplateEditState.Stale => "DeskPlate.State.Pending",
            _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
        }];
        _tbrHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _tbrHeader.SuiteLine = CadTexts.Format("ToothbrushRack.Panel.SuiteLine",
            _tbrName,
            ToothbrushRackChoiceName("style", form),
            ToothbrushRackParameterResolver.Count(values),
            ToothbrushRackChoiceName("per", ToothbrushRackParameterResolver.E(values, "per")));
        if (shown is null)
        {
            _tbrHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", _TbrRead);
        }
        else
        {
            var m = shown.Measurements;
            // A dash is shown for each status value when no cached status is available.
            var pass = "—"; var heads = "—"; var water = "—";
            var st = source?.Status;
            if (st is not null)
            {
                pass = CadTexts["ToothbrushRack.Status.Pass." + st.Pass];
                heads = CadTexts["ToothbrushRack.Status.Heads." + st.Heads];
                water = CadTexts["ToothbrushRack.Status." + ToothbrushRackWaterKind(shown) + "." + st.Water];
            }
            _tbrHeader.SummaryLine = CadTexts.Format("ToothbrushRack.Panel.Header",
                TbrT3([m.GetValueOrDefault("env.x"), m.GetValueOrDefault("env.y"), m.GetValueOrDefault("env.z")]),
                pass, heads, water, shown.ResultVersion, _TbrRead);
        }
        // The chip list is rebuilt from scratch on every refresh, and NotifyMembers afterwards
        // tells the header the list changed.
        _tbrHeader.Members.Clear();
        var members = ToothbrushRackTemplateDefinition.Members(form);
        var shownRoles = ToothbrushRackShownRoles();
        foreach (var role in members)
        {
            var chipRole = role;
            var output = shown?.Output(role);
            // An existing output shows "v" plus its revision written with invariant digits, for
            // example "v3". A role with no output yet shows the new-member text.
            var era = output is not null ? "v" + (output.Revision ?? 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : CadTexts["ToothbrushRack.Panel.MemberNew"];
            // With several members a chip is clickable only if the role has an item id or is
            // currently shown, and it is highlighted when it is the focus role. A single member
            // gets a fixed, always-selected chip with no command.
            _tbrHeader.Members.Add(members.Count > 1
                ? new DeskPlateChip(ToothbrushRackRoleName(role), era, "Design.ToothbrushRack.Member." + role, _tbrItemIds.ContainsKey(role) || shownRoles.Contains(role) ? new RelayCommand(() => SelectToothbrushRackMember(chipRole)) : null, role == _tbrFocusRole)
                : new DeskPlateChip(CadTexts.Format("ToothbrushRack.Panel.MemberChip", ToothbrushRackRoleName(role)), era, "Design.ToothbrushRack.Member." + role, null, true));
        }
        if (shown is not null)
        {
            // Roles present in the shown result but absent from the current style's member list
            // appear as greyed, non-clickable retired chips.
            foreach (var retired in shown.Outputs.Where(o => !members.Contains(o.Role)))
            {
                _tbrHeader.Members.Add(new DeskPlateChip(ToothbrushRackRoleName(retired.Role), CadTexts["ToothbrushRack.Panel.MemberRetired"], "Design.ToothbrushRack.Member.Retired." + retired.Role, null, false));
            }
        }
        _tbrHeader.NotifyMembers();
        vm.HeaderContent = _tbrHeader;
        // The issue refresh gets the raw draft model, while the block refreshers also get the
        // model selected above and the shown result.
        RefreshToothbrushRackIssues(vm, values, draftModel, evaluating, edit);
        RefreshToothbrushRackBrushBlocks(vm, values, draftModel, evaluating, model, shown);
        RefreshToothbrushRackHoleBlocks(vm, values, draftModel, evaluating, model, shown);
        RefreshToothbrushRackTrayBlocks(vm, values, draftModel, evaluating, model, shown);
        RefreshToothbrushRackSummary(vm, values, draftModel, evaluating, shown);
        RefreshToothbrushRackObservation();
    }

    /// <summary>
    /// Returns no notice while evaluating or when there is no source model. Otherwise it warns
    /// either that the invalid current model is the one being read, or that the panel shows the
    /// last valid result's version because the draft is invalid or has errors.
    /// </summary>
    private DeskPlateNotice? ToothbrushRackSourceNotice(ToothbrushRackModel? current, bool pending, ToothbrushRackModel? source, CadPartSetTemplateInstance? shown, string id)
    {
        if (pending || source is null)
        {
            return null;
        }
        // current cannot be null here, because source is non-null and both are the same reference.
        if (ReferenceEquals(source, current) && !current!.IsValid)
        {
            return new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning, CadTexts["ToothbrushRack.Panel.ReadCurrentConflict"], "Design.ToothbrushRack.Read." + id);
        }
        if (!ReferenceEquals(source, current) && shown is not null && ((current is not null && !current.IsValid) || (_tbrEdit?.DraftErrors?.Count ?? 0) > 0))
        {
            return new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning, CadTexts.Format("ToothbrushRack.Panel.ReadLastValid", shown.ResultVersion), "Design.ToothbrushRack.Read." + id);
        }
        return null;
    }

    private void RefreshToothbrushRackIssues(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, ToothbrushRackModel? model, bool pending, TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // While evaluating with a model present, the existing result blocks are held and left as
        // they are, so nothing below runs.
        if (pending && model is not null)
        {
            HoldTemplateResultBlocks(vm);
            return;
        }
        ReleaseTemplateResultBlocks(vm);
        // Turns a fix action into an id segment, for example "a:b=c;d" becomes "a.b.c.d".
        string Id(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        if (model is not null && !pending)
        {
            // At most three issues are listed. Five issues, for example, give three notices plus
            // one saying two more.
            foreach (var issue in model.Issues.Take(3))
            {
                notices.Add(new(Brinelor.Desktop.App.Controls.PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", ToothbrushRackFieldPlace(vm, issue.ParameterId, values), ToothbrushRackIssueText(issue.Code, issue.Message)), "Design.ToothbrushRack.Issue." + issue.Code));
            }
            if (model.Issues.Count > 3)
            {
                notices.Add(new(Brinelor.Desktop.App.Controls.PpNoticeKind.Danger, CadTexts.Format("ToothbrushRack.Panel.MoreIssues", model.Issues.Count - 3), "Design.ToothbrushRack.Issue.More"));
            }
            if (model.Issues.Count > 0)
            {
                actions.Add(new(CadTexts["PenHolder.Panel.Locate"], new RelayCommand(() => ToothbrushRackLocate(model.Issues[0].ParameterId)), "Design.ToothbrushRack.Issue.Locate", "ghost"));
            }
            // Up to three fix buttons are shown in total, with soft fixes first and neutral ones
            // filling the rest. One soft fix leaves room for two neutral ones, while three or more
            // soft fixes leave none because Math.Max clamps the count to zero.
            var (soft, neutral, searching) = ToothbrushRackFixesFor(values, model);
            foreach (var fix in soft.Take(3))
            {
                actions.Add(new(ToothbrushRackFixLabel(fix), new RelayCommand(() => CorrectToothbrushRack(fix.Action)), "Design.ToothbrushRack.Fix." + fix.IssueCode + '.' + Id(fix.Action), "soft"));
            }
            foreach (var fix in neutral.Take(Math.Max(0, 3 - soft.Count)))
            {
                actions.Add(new(ToothbrushRackFixLabel(fix), new RelayCommand(() => CorrectToothbrushRack(fix.Action)), "Design.ToothbrushRack.Fix." + fix.IssueCode + '.' + Id(fix.Action), "soft"));
            }
            if (searching)
            {
                notices.Add(new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["ToothbrushRack.Panel.FixSearching"], "Design.ToothbrushRack.Issue.FixSearching"));
            }
        }
        else if (pending)
        {
            notices.Add(new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["ToothbrushRack.Panel.Evaluating"], "Design.ToothbrushRack.Issue.Evaluating"));
        }
        // A geometry failure is reported only when the model itself is valid but the edit session
        // still ended invalid with a recorded failure.
        if (model is not null && !pending && model.IsValid && edit.State == TemplateEditState.Invalid && _tbrFailure is { } failure)
        {
            notices.Add(new(Brinelor.Desktop.App.Controls.PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", ToothbrushRackFieldPlace(vm, failure.Title, values), failure.Detail()), "Design.ToothbrushRack.Issue.Geometry"));
        }
        // Warning-level notes become tips, deduplicated by code and message, and the tips block is
        // removed when there are none.
        var tips = model is not null && !pending
            ? model.Notes.Where(n => n.Level == "warn").DistinctBy(n => n.Code + "|" + n.Message)
                .Select(n => new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning, ToothbrushRackIssueText(n.Code, n.Message), "Design.ToothbrushRack.Tip." + n.Code)).ToArray()
            : [];
        if (tips.Length == 0)
        {
            vm.SetBlock("tips", null);
        }
        else
        {
            var tipBlock = TbrBlock("tips");
            tipBlock.Notices = tips;
            vm.SetBlock("tips", tipBlock);
        }
        // Dormant-field notes are merged into a single notice listing each affected field place
        // once.
        var dormant = (model?.Notes ?? []).Where(n => n.Code == "N-TBR-DORMANT-FIELD").ToArray();
        if (dormant.Length > 0)
        {
            notices.Add(new(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning, CadTexts.Format("ToothbrushRack.Panel.DormantInputs", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], dormant.Select(d => ToothbrushRackFieldPlace(null, d.Field, values)).Distinct())), "Design.ToothbrushRack.Issue.Dormant"));
        }
        // With no notices and no actions the issues block is removed rather than shown empty.
        if (notices.Count == 0 && actions.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }
        var block = TbrBlock("issues");
        // The caption is empty only when a model reports zero issues; with no model the Count is
        // null, so a caption still appears. Fix buttons are the only soft actions, because the
        // locate button is ghost, so the fix caption appears exactly when at least one fix was
        // added.
        block.Caption = model?.Issues.Count is 0 ? "" : CadTexts[actions.Any(a => a.Tone == "soft") ? "ToothbrushRack.Panel.FixCaption" : "PenHolder.Panel.FixNone"];
        block.Notices = notices;
        block.Actions = actions;
        vm.SetBlock("issues", block);
    }

    /// <summary>
    /// Falls back to the raw warning code when no localized name resolves.
    /// </summary>
    private string ToothbrushRackWarnName(string code) => TemplateUiText.Resolve("ToothbrushRack.Warn." + code, code);

    /// <summary>
    /// The label is built from the fix text plus an optional note that it changes several values
    /// and a list of any new warnings. It ends with either the remaining-issue count or a verified
    /// mark when nothing remains.
    /// </summary>
    private string ToothbrushRackFixLabel(ToothbrushRackFix fix)
    {
        var label = ToothbrushRackIssueText(fix.Code, fix.Label);
        if (fix.ChangesSeveral)
        {
            label += CadTexts["ToothbrushRack.Fix.Several"];
        }
        if (fix.NewWarnings.Count > 0)
        {
            label += CadTexts.Format("ToothbrushRack.Fix.NewWarnings", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], fix.NewWarnings.Select(ToothbrushRackWarnName)));
        }
        return label + (fix.RemainingCount > 0 ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount) : CadTexts["ToothbrushRack.Fix.Verified"]);
    }
}
