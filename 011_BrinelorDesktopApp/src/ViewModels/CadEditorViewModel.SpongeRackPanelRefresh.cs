/*
 * Builds the localized header, summary and issue content for the sponge-rack template settings
 * panel in the CAD editor. RefreshSpongeRackPanel is the entry point. It reads the current
 * parameter values, gets a snapshot model with a pending flag, chooses which model the blocks
 * should read, and fills the shared _srkHeader. It then calls the issue, sponge, drain, mount,
 * summary, region and observation refreshers in that order. Sizes come from the shown instance's
 * measurements under "env.x/y/z" and "role.x/y/z" keys, and are compared with _previewBuildVolume.
 * Issue text is resolved through TemplateSharedText, using the open panel's argument localizer
 * when there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Formats the first three entries as "a × b × c mm". Entries past the third are ignored, and a
    /// list with fewer than three entries gives a dash.
    /// </summary>
    private static string SrkT3(IReadOnlyList<double> size) => size.Count >= 3 ? $"{SrkMm(size[0])} × {SrkMm(size[1])} × {SrkMm(size[2])} mm" : "—";
    /// <summary>
    /// Returns the raw piece when SpongeRackArgument yields null, so an unknown argument is shown
    /// as written rather than dropped.
    /// </summary>
    private static string SpongeRackArgumentText(string piece) => SpongeRackArgument(piece) ?? piece;

    /// <summary>
    /// Resolves the choice key under the sponge-rack automation prefix, with the raw value as the
    /// fallback text.
    /// </summary>
    internal static string SpongeRackChoiceName(string field, string value)
        => TemplateUiText.Resolve(TemplateUiText.ChoiceKey(SpongeRackSettingsPresentation.Definition.AutomationPrefix, field, value), value);

    internal static string SpongeRackRoleName(string role) => UiTexts["SpongeRack.Role." + role];

    private string SpongeRackFieldLabel(string id)
    {
        // Reduces the id to its base first, so the panel lookup and the text key both use the same
        // id.
        id = SpongeRackTemplateDefinition.BaseOf(id);
        // Prefers the label of the row already built in the open panel. With no panel or no such
        // row, it resolves the field key and falls back to the resolver's label.
        return _srkPanel?.Fields.TryGetValue(id, out var row) is true
            ? row.Label
            : TemplateUiText.Resolve(TemplateUiText.FieldKey(SpongeRackSettingsPresentation.Definition.AutomationPrefix, id), SpongeRackParameterResolver.Label(id));
    }

    private string SpongeRackIssueText(string code, string message)
    {
        // When a panel is open, arguments go through its LocalizeArgument. Otherwise
        // SpongeRackArgumentText is used, which keeps unknown pieces as they are.
        Func<string, string> localize = _srkPanel is { } panel ? panel.LocalizeArgument : SpongeRackArgumentText;
        return TemplateSharedText.Resolve(code, message, localize);
    }

    private string SpongeRackIssueHead(string code, string message)
    {
        var text = SpongeRackIssueText(code, message);
        // Cuts at the first full-width colon, ASCII colon or ideographic full stop, so "Too thin:
        // wall 1.2" gives "Too thin". If there is no separator, or it sits at index 0, the whole
        // text is returned.
        var cut = text.IndexOfAny(['：', ':', '。']);
        return cut <= 0 ? text : text[..cut];
    }

    internal IReadOnlyList<DeskPlateLine> SpongeRackSummaryLines(CadPartSetTemplateInstance shown)
    {
        // TryCached can return null, and the four status lines below are then left out.
        SpongeRackModel? model = SpongeRackParameterResolver.TryCached(shown.Parameters);
        IReadOnlyDictionary<string, double> measurements = shown.Measurements;
        // The first line shows the envelope from env.x/y/z together with the output count and
        // result version. A missing measurement reads as 0.
        List<DeskPlateLine> lines =
        [
            new(CadTexts["SpongeRack.Summary.Printed"],
                CadTexts.Format("SpongeRack.Summary.PrintedValue", SrkT3([measurements.GetValueOrDefault("env.x"), measurements.GetValueOrDefault("env.y"), measurements.GetValueOrDefault("env.z")]), shown.Outputs.Count, shown.ResultVersion), "Design.SpongeRack.Summary.Printed")
        ];
        // Adds one line per output, in output order, with its role name, size, revision (1 when
        // null) and pose text.
        foreach (CadPartSetTemplateOutput output in shown.Outputs)
        {
            lines.Add(new(
                CadTexts.Format("SpongeRack.Summary.Member", SpongeRackRoleName(output.Role)),
                CadTexts.Format("SpongeRack.Summary.MemberValue", SrkT3([measurements.GetValueOrDefault(output.Role + ".x"), measurements.GetValueOrDefault(output.Role + ".y"), measurements.GetValueOrDefault(output.Role + ".z")]), output.Revision ?? 1, SpongeRackPoseText(shown, output)), "Design.SpongeRack.Summary.Member." + output.Role));
        }
        if (model?.Status is { } status)
        {
            lines.Add(new(CadTexts["SpongeRack.Status.Structure"], CadTexts["SpongeRack.Status.Structure." + status.Structure], "Design.SpongeRack.Status.Structure"));
            lines.Add(new(CadTexts["SpongeRack.Status.Fit"], SpongeRackStatusText("Fit", status.Fit, status.FitWhy), "Design.SpongeRack.Status.Fit"));
            lines.Add(new(CadTexts["SpongeRack.Status.Mount"], SpongeRackStatusText("Mount", status.Mount, status.MountWhy), "Design.SpongeRack.Status.Mount"));
            lines.Add(new(CadTexts["SpongeRack.Status.Drain"], SpongeRackStatusText("Drain", status.Drain, status.DrainWhy), "Design.SpongeRack.Status.Drain"));
        }
        // The print line judges every output against the preview build volume.
        lines.Add(new(CadTexts["SpongeRack.Status.Print"], SpongeRackDeviceText(shown), "Design.SpongeRack.Status.Print"));
        // All three envelope values must be at most 90 plus a 0.000001 tolerance, and a missing
        // value counts as 0. For example, 90, 60, 90.0000005 is at default, while 90.1 on any axis
        // is over.
        bool atDefault = new[] { "env.x", "env.y", "env.z" }.All(k => measurements.GetValueOrDefault(k) <= 90.000001);
        lines.Add(new(CadTexts["PenHolder.Panel.Judge.Default"],
            atDefault ? CadTexts.Format("PenHolder.Panel.Judge.DefaultYes",
                    SpongeRackParameterResolver.R(90, 2)) : CadTexts.Format("PenHolder.Panel.Judge.DefaultOver",
                    SpongeRackParameterResolver.R(90, 2)), "Design.SpongeRack.Summary.Default"));
        // The real-world check always shows the unverified text.
        lines.Add(new(CadTexts["SpongeRack.Status.Real"], CadTexts["SpongeRack.Status.Real.unverified"], "Design.SpongeRack.Status.Real"));
        return lines;
    }

    string SpongeRackDeviceText(CadPartSetTemplateInstance shown)
    {
        BuildVolume volume = _previewBuildVolume;
        IReadOnlyDictionary<string, double> m = shown.Measurements;
        var pieces = new List<string>();
        foreach (CadPartSetTemplateOutput output in shown.Outputs)
        {
            var size = (m.GetValueOrDefault(output.Role + ".x"), m.GetValueOrDefault(output.Role + ".y"), m.GetValueOrDefault(output.Role + ".z"));
            // Excess per axis is size minus width, depth or height. A size of (210, 100, 50)
            // against 200 × 200 × 200 gives (10, -100, -150), so only W is reported, with 10.
            var excess = new[] { size.Item1 - volume.Width, size.Item2 - volume.Depth, size.Item3 - volume.Height };
            string label = SpongeRackRoleName(output.Role);
            if (excess.All(v => v <= 1e-6))
                pieces.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceFits", label));
            else
            {
                // The axis labels share indexes with excess, so W, D and H line up with Width,
                // Depth and Height.
                string[] axes = [CadTexts["PenHolder.Panel.Axis.W"], CadTexts["PenHolder.Panel.Axis.D"], CadTexts["PenHolder.Panel.Axis.H"]];
                string places = string.Join(CadTexts["Template.Host.ListSeparator"], excess.Select((v, i) => (v, i)).Where(p => p.v > 1e-6)
                    .Select(p => CadTexts.Format("PenHolder.Panel.Judge.Excess", axes[p.i], SrkMm(p.v))));
                pieces.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceOver", label, places));
            }
        }
        // Names the preview printer and the volume dimensions, then joins each output's fits or
        // over text with the list separator.
        return CadTexts.Format("LiddedBox.Panel.Judge.DeviceValue",
            PreviewPrinterDisplayName,
            SpongeRackParameterResolver.R(volume.Width, 2), SpongeRackParameterResolver.R(volume.Depth, 2), SpongeRackParameterResolver.R(volume.Height, 2),
            string.Join(CadTexts["Template.Host.ListSeparator"], pieces));
    }

    /// <summary>
    /// Relabels every group with id "grid" across all tabs, according to the current style value.
    /// </summary>
    void RefreshSpongeRackGroupLabels(TemplateSettingsViewModel vm)
    {
        string style = SpongeRackParameterResolver.E(SpongeRackValues(), "style");
        string prefix = SpongeRackSettingsPresentation.Definition.AutomationPrefix;
        // Style "S01" takes the ribs label directly. Any other style resolves the group key, with
        // the floor text as fallback.
        foreach (TemplateSettingsGroupViewModel g in vm.Tabs.SelectMany(t => t.Groups).Where(g => g.Id == "grid"))
            g.Label = style == "S01" ? CadTexts["SpongeRack.Group.Ribs"]
                : TemplateUiText.Resolve(TemplateUiText.GroupKey(prefix, "grid"), CadTexts["SpongeRack.Group.Floor"]);
    }

    void RefreshSpongeRackPanel()
    {
        TemplateSettingsViewModel? vm = _srkPanel;
        // Returns early unless the sponge-rack panel is the one bound to TemplateSettings and an
        // edit session exists, so header and blocks are never written into another template's
        // panel.
        if (vm is null || vm != TemplateSettings || _srkEdit is null) return;
        Dictionary<string, TemplateParameterValue> values = SpongeRackValues();
        var (snapshot, pending) = SpongeRackModelFor(values);
        // A newer result takes precedence over the committed instance. When neither exists, shown
        // is null and the header switches to the no-result text.
        CadPartSetTemplateInstance? shown = _srkResult ?? _srkEdit.Committed;
        SpongeRackModel? committed = shown is null ? null : SpongeRackParameterResolver.TryCached(shown.Parameters);
        bool faulted = _srkEdit.DraftErrors.Count > 0;
        // Picks the model in this order. First, a snapshot with geometry that is drawable, has no
        // C-FIELD issue and is not pending, provided there are no draft errors. Next, the
        // committed model. Then a snapshot that has geometry but need not be drawable, still with
        // no draft errors and not pending. Otherwise null. For example, with draft errors and a
        // cached committed model, the committed model is chosen.
        SpongeRackModel? model = !faulted && snapshot is not null && snapshot.HasGeometry && snapshot.Drawable && !pending && snapshot.Issues.All(i => i.Code != "C-FIELD") ? snapshot
            : committed ?? (!faulted && snapshot is not null && snapshot.HasGeometry && !pending ? snapshot : null);
        // Draft errors plus an uncached shown result trigger WarmSpongeRack on its parameters, so
        // a later refresh can find a committed model.
        if (faulted && shown is not null && committed is null) WarmSpongeRack(shown.Parameters);
        string note = SpongeRackParameterResolver.E(values, "style");
        // Blocked takes precedence over pending, and pending over the edit state. Any other edit
        // state shows valid only when the current result can be used, and failed otherwise.
        string state = CadTexts[_srkBlocked is not null ? "DeskPlate.State.Blocked"
            : pending ? "SpongeRack.State.Evaluating"
            : _srkEdit.State switch
            {
                TemplateEditState.Building => "DeskPlate.State.Building",
                TemplateEditState.Invalid => "Template.Host.State.Invalid",
                TemplateEditState.Draft => _srkEdit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                TemplateEditState.Stale => "DeskPlate.State.Pending",
                _ => _srkEdit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
            }];
        _srkHeader.Phase = CadTexts[_srkEdit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        bool lid = SpongeRackParameterResolver.B(values, "s.use");
        // The sponge flag picks between the value text and the off text. The three dimension
        // values are passed in both cases.
        string present = CadTexts.Format(lid ? "SpongeRack.Panel.SpongeValue" : "SpongeRack.Panel.SpongeOff",
            SpongeRackParameterResolver.R(SpongeRackParameterResolver.N(values, "s.L"), 2), SpongeRackParameterResolver.R(SpongeRackParameterResolver.N(values, "s.W"), 2), SpongeRackParameterResolver.R(SpongeRackParameterResolver.N(values, "s.T"), 2));
        _srkHeader.SuiteLine = CadTexts.Format("SpongeRack.Panel.SuiteLine", _srkName, SpongeRackChoiceName("style", note), present);
        if (shown is null)
            _srkHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", state);
        else
        {
            IReadOnlyDictionary<string, double> m = shown.Measurements;
            // The status words stay as dashes when the committed model is missing or has no
            // status, even if the snapshot has one.
            string fit = "—", mount = "—", drain = "—";
            if (committed?.Status is { } status)
            {
                fit = CadTexts["SpongeRack.Status.Fit." + status.Fit];
                mount = CadTexts["SpongeRack.Status.Mount." + status.Mount];
                drain = CadTexts["SpongeRack.Status.Drain." + status.Drain];
            }
            _srkHeader.SummaryLine = CadTexts.Format("SpongeRack.Panel.Header", SrkT3([m.GetValueOrDefault("env.x"), m.GetValueOrDefault("env.y"), m.GetValueOrDefault("env.z")]), fit, mount, drain, shown.ResultVersion,
                state);
        }
        // Member chips are rebuilt on every refresh. Only the body chip is added, showing "v" plus
        // its revision (1 when null) in invariant culture, or the new-member text when there is no
        // body output.
        _srkHeader.Members.Clear();
        CadPartSetTemplateOutput? body = shown?.Output("body");
        _srkHeader.Members.Add(new DeskPlateChip(CadTexts.Format("SpongeRack.Panel.BodyChip", SpongeRackRoleName("body")), body is null ? CadTexts["SpongeRack.Panel.MemberNew"] : "v" + (body.Revision ?? 1).ToString(System.Globalization.CultureInfo.InvariantCulture), "Design.SpongeRack.Member.body", null, true));
        _srkHeader.NotifyMembers();
        vm.HeaderContent = _srkHeader;
        // Issues read the snapshot, so they reflect the current draft. The block refreshers get
        // both the snapshot and the chosen model.
        RefreshSpongeRackIssues(vm, values, snapshot, pending, _srkEdit);
        RefreshSpongeRackSpongeBlocks(vm, values, snapshot, pending, model, shown);
        RefreshSpongeRackDrainBlocks(vm, values, snapshot, pending, model, shown);
        RefreshSpongeRackMountBlocks(vm, values, snapshot, pending, model, shown);
        RefreshSpongeRackSummary(vm, values, snapshot, pending, shown);
        RefreshSpongeRackRegions(vm, note);
        RefreshSpongeRackObservation();
    }

    DeskPlateNotice? SpongeRackSourceNotice(SpongeRackModel? current, bool pending, SpongeRackModel? source, CadPartSetTemplateInstance? shown, string id)
    {
        // No notice while pending or without a source. When the source is the current snapshot and
        // it is invalid, a conflict warning is shown.
        if (pending || source is null) return null;
        if (ReferenceEquals(source, current) && !current!.IsValid)
            return new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["SpongeRack.Panel.ReadCurrentConflict"], "Design.SpongeRack.Read." + id);
        // When the blocks read another model, such as the committed one, and the current model is
        // invalid or the draft has errors, the warning names the version of the result shown.
        if (!ReferenceEquals(source, current) && shown is not null && (current is { IsValid: false } || _srkEdit?.DraftErrors is { Count: > 0 }))
            return new DeskPlateNotice(PpNoticeKind.Warning, CadTexts.Format("SpongeRack.Panel.ReadLastValid", shown.ResultVersion), "Design.SpongeRack.Read." + id);
        return null;
    }

    void RefreshSpongeRackIssues(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values, SpongeRackModel? model, bool pending,
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Turns ':', '=' and ';' in a fix action into dots, so the action can sit inside an
        // automation id.
        static string Id(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
        // While pending with a snapshot present, the result blocks are held and the method returns
        // before issues or tips change.
        if (pending && model is not null)
        {
            HoldTemplateResultBlocks(vm);
            return;
        }
        ReleaseTemplateResultBlocks(vm);
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        if (model is not null && !pending)
        {
            // At most three issues become danger notices, each placed at its base parameter's
            // field. Five issues give three notices plus a "2 more" notice.
            foreach (TemplateValidationIssue issue in model.Issues.Take(3))
                notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, SpongeRackTemplateDefinition.BaseOf(issue.ParameterId)), SpongeRackIssueText(issue.Code, issue.Message)),
                    "Design.SpongeRack.Issue." + issue.Code));
            if (model.Issues.Count > 3)
                notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("SpongeRack.Panel.MoreIssues", model.Issues.Count - 3), "Design.SpongeRack.Issue.More"));
            // The locate action targets the first issue's parameter.
            if (model.Issues.Count > 0)
                actions.Add(new(CadTexts["PenHolder.Panel.Locate"], new RelayCommand(() => SpongeRackLocate(model.Issues[0].ParameterId)), "Design.SpongeRack.Issue.Locate", "ghost", ""));
            (IReadOnlyList<SpongeRackFix> fixes, bool truncated) = SpongeRackFixesFor(values, model);
            // At most three fixes become "soft" actions. If the fix list was truncated, the
            // searching info notice is added.
            foreach (SpongeRackFix fix in fixes.Take(3))
                actions.Add(new(SpongeRackFixLabel(fix), new RelayCommand(() => CorrectSpongeRack(fix.Action)), "Design.SpongeRack.Fix." + fix.IssueCode + "." + Id(fix.Action), "soft", ""));
            if (truncated)
                notices.Add(new(PpNoticeKind.Info, CadTexts["SpongeRack.Panel.FixSearching"], "Design.SpongeRack.Issue.FixSearching"));
        }
        else if (pending)
            notices.Add(new(PpNoticeKind.Info, CadTexts["SpongeRack.Panel.Evaluating"], "Design.SpongeRack.Issue.Evaluating"));
        // A geometry failure is shown only when the model is valid but the edit session is
        // Invalid. _srkFailure supplies the field and a message factory.
        if (model is not null && !pending && model.IsValid && edit.State == TemplateEditState.Invalid && _srkFailure is { } failure)
            notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                TemplateFieldPlace(vm, failure.Item1), failure.Item2()), "Design.SpongeRack.Issue.Geometry"));
        // Tips are warn-level notes, deduplicated by code plus message. The tips block is removed
        // when there are none.
        DeskPlateNotice[] tipsNotices = model is not null && !pending
            ? [.. model.Notes.Where(n => n.Level == "warn").DistinctBy(n => n.Code + "|" + n.Message)
                .Select(n => new DeskPlateNotice(PpNoticeKind.Warning, SpongeRackIssueText(n.Code, n.Message), "Design.SpongeRack.Tip." + n.Code))]
            : [];
        if (tipsNotices.Length == 0) vm.SetBlock("tips", null);
        else { DeskPlateBlockViewModel tipsBlock = SrkBlock("tips"); tipsBlock.Notices = tipsNotices; vm.SetBlock("tips", tipsBlock); }
        // Dormant-field notes are gathered into one warning that lists distinct field labels.
        SpongeRackNote[] dormant = model?.Notes.Where(n => n.Code == "N-SPR-DORMANT-FIELD").ToArray() ?? [];
        if (dormant.Length > 0)
            notices.Add(new(PpNoticeKind.Warning, CadTexts.Format("SpongeRack.Panel.DormantInputs", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], dormant.Select(d => SpongeRackFieldLabel(d.Field)).Distinct())), "Design.SpongeRack.Issue.Dormant"));
        // Without notices, the issues block is removed. Actions only exist when issues exist, and
        // issues always produce notices.
        if (notices.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }
        DeskPlateBlockViewModel issuesBlock = SrkBlock("issues");
        // The caption is empty only when the model has zero issues. A null model compares unequal
        // to 0 and still gets FixCaption or FixNone, depending on whether any soft fix action
        // exists.
        issuesBlock.Caption = model?.Issues.Count == 0 ? ""
            : CadTexts[actions.Any(a => a.Tone == "soft") ? "SpongeRack.Panel.FixCaption" : "PenHolder.Panel.FixNone"];
        issuesBlock.Notices = notices;
        issuesBlock.Actions = actions;
        vm.SetBlock("issues", issuesBlock);
    }

    string SpongeRackFixLabel(SpongeRackFix fix)
    {
        // Strips a trailing ".digits" from the code before lookup, so "X.2" resolves as "X", with
        // the fix label as fallback.
        string change = SpongeRackIssueText(Regex.Replace(fix.Code, @"\.\d+$", ""), fix.Label);
        if (fix.ChangesSeveral) change += CadTexts["SpongeRack.Fix.Several"];
        if (fix.NewWarnings.Count > 0) change += CadTexts.Format("SpongeRack.Fix.NewWarnings", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], fix.NewWarnings.Select(c => CadTexts["SpongeRack.Warn." + c])));
        // Appends the remaining-count text when issues remain, and the verified text otherwise.
        return change + (fix.RemainingCount > 0 ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount) : CadTexts["SpongeRack.Fix.Verified"]);
    }
}
