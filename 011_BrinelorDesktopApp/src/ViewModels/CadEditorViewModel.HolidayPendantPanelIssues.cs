/*
 * Rebuilds the holiday pendant settings panel from the current parameter values, the evaluated
 * model and the edit session. RefreshHolidayPendantPanel is the entry point: it picks the result
 * to show and the model the read-outs may rely on, derives one status key, rebuilds the header
 * chips, and then refreshes the identity, issues, shape, hang, check and summary blocks in a fixed
 * order. RefreshHolidayPendantIssues fills the "issues" and "tips" blocks from the model's errors,
 * notes and suggested fixes. HolidayPendantFixAction turns a fix into a sorted "set:" string,
 * which serves both as the argument of the correction command and as the source of the action's
 * element id.
 */
using System.Globalization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;
using TorviNia.Geometry.Templates.PenHolder;
using TorviNia.Importing;
using PriraFen.Core;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// When not null, the panel status reads as blocked, ahead of importing, evaluating and every
    /// other state.
    /// </summary>
    private string? _hpdBlocked;
    /// <summary>
    /// Geometry failure shown as an issue only when the model itself is valid but the edit session
    /// is Invalid; the message is a delegate, so its text is built at each refresh.
    /// </summary>
    private (string Field, Func<string> Message, IReadOnlyList<string> Related)? _hpdFailure;

    /// <summary>
    /// Does nothing unless the open settings panel is the very instance held for the holiday
    /// pendant and an edit session exists, so a refresh never writes into another template's panel.
    /// </summary>
    private void RefreshHolidayPendantPanel()
    {
        if (TemplateSettings is not { } panel || !ReferenceEquals(panel, _hpdPanel)
            || _hpdEdit is not { } edit) return;
        var values = HolidayPendantValues();
        var (model, pending) = HolidayPendantModelFor(values);
        // A freshly produced result takes precedence over the session's committed one.
        var shown = _hpdResult ?? edit.Committed;
        var sourceModel = shown is null ? null : HolidayPendantSavedModel(shown);
        // The current model is used only if there are no draft errors, it is drawable, evaluation
        // is not pending and no issue has code "C-HPD-RANGE". Otherwise the saved model of the
        // shown result is used. When that is missing, the current model is still accepted if the
        // only problem is a range issue; in the other cases the result is null.
        var trusted = edit.DraftErrors.Count > 0
            || model is null || !model.Drawable || pending
            || !model.Issues.All(i => i.Code != "C-HPD-RANGE")
            ? sourceModel ?? (edit.DraftErrors.Count > 0
                || model is not { Drawable: true } || pending ? null : model)
            : model;
        // A shown result with no saved model yet is passed to WarmHolidayPendant; this refresh
        // goes on with a null source model.
        if (shown is not null && sourceModel is null) WarmHolidayPendant(shown);

        // Status by priority: blocked, importing, evaluating, awaiting migration, then the
        // non-valid session states. A Valid session reads Valid only if its current result can be
        // used, and Failed otherwise.
        var state = _hpdBlocked is not null ? "DeskPlate.State.Blocked"
            : _hpdImport is not null ? "HolidayPendant.State.Importing"
            : pending ? "HolidayPendant.State.Evaluating"
            : _hpdAwait is not null ? "HolidayPendant.State.AwaitMigration"
            : edit.State != TemplateEditState.Valid ? edit.State switch
            {
                TemplateEditState.Building => "DeskPlate.State.Building",
                TemplateEditState.Invalid => "Template.Host.State.Invalid",
                TemplateEditState.Draft => edit.DraftErrors.Count > 0
                    ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                _ => "DeskPlate.State.Pending",
            }
            : edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed";
        var status = CadTexts[state];
        _hpdHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing"
            : "Template.Host.Phase.Preview"];
        _hpdHeader.SuiteLine = CadTexts.Format("HolidayPendant.Panel.SuiteLine", _hpdName,
            HolidayPendantPresetOf(values),
            HolidayPendantStructureName(HolidayPendantParameterResolver.Structure(values)),
            HolidayPendantChoiceName("theme", HolidayPendantParameterResolver.E(values, "theme")));
        if (shown is null) _hpdHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", status);
        else
        {
            // Missing envelope keys fall back to the default value instead of throwing.
            var t = shown.Measurements;
            _hpdHeader.SummaryLine = CadTexts.Format("HolidayPendant.Panel.Header",
                HpT3([t.GetValueOrDefault("env.x"),
                    t.GetValueOrDefault("env.y"), t.GetValueOrDefault("env.z")]),
                shown.ResultVersion, status);
        }
        // Chips are rebuilt from scratch each time, so NotifyMembers must follow the last Add for
        // the view to pick up the new list.
        _hpdHeader.Members.Clear();
        // The body chip shows "v" plus the body output's revision, using 1 when the revision is
        // null, and is selected while no region is selected.
        _hpdHeader.Members.Add(new DeskPlateChip(CadTexts["HolidayPendant.Panel.MemberChip"],
            shown?.Output("body") is { } body
                ? "v" + (body.Revision ?? 1).ToString(CultureInfo.InvariantCulture)
                : CadTexts["HolidayPendant.Panel.MemberNew"],
            "Design.HolidayPendant.Member.body",
            new RelayCommand(() => FocusHolidayPendantRole("body")), _hpdRegion is null));
        // One chip per region of the current values, selected when it matches _hpdRegion.
        foreach (var region in HolidayPendantRegions(values))
            _hpdHeader.Members.Add(new DeskPlateChip(CadTexts["HolidayPendant.Region." + region], "",
                "Design.HolidayPendant.Region." + region,
                new RelayCommand(() => SelectHolidayPendantRegion(region)), _hpdRegion == region));
        _hpdHeader.NotifyMembers();
        panel.HeaderContent = _hpdHeader;

        // Only fields that carry a host label are refreshed.
        foreach (TemplateSettingsFieldViewModel field in panel.Fields.Values)
            if (field.HostLabel is not null) field.RefreshHostLabel();
        RefreshHolidayPendantIdentityBlock(panel);
        // Issues are refreshed before the result blocks; when evaluation is pending with a model,
        // this call holds the result blocks rather than releasing them.
        RefreshHolidayPendantIssues(panel, values, model, pending, edit);

        RefreshHolidayPendantShapeBlocks(panel, values, model, pending, trusted, shown);
        RefreshHolidayPendantHangBlocks(panel, values, model, pending, trusted, shown);
        RefreshHolidayPendantCheckBlocks(panel, values, model, pending, trusted, shown);
        RefreshHolidayPendantSummary(panel, values, model, pending, shown);
        RefreshHolidayPendantObservation();
    }

    /// <summary>
    /// Returns a warning for a read-out block, or null. When the block reads the current model, it
    /// warns only if that model is invalid or a migration is awaited. When the block reads an older
    /// saved model, it warns with the shown result's version, but only if the current model is
    /// invalid or the draft has errors.
    /// </summary>
    private DeskPlateNotice? HolidayPendantSourceNotice(
        HolidayPendantModel? current, bool pending,
        HolidayPendantModel? source, CadPartSetTemplateInstance? shown, string id)
    {
        if (pending || source is null) return null;
        if (ReferenceEquals(source, current))
            return current is { IsValid: true } && _hpdAwait is null
                ? null
                : new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning,
                    CadTexts["HolidayPendant.Panel.ReadCurrentConflict"],
                    "Design.HolidayPendant.Read." + id);
        if (!ReferenceEquals(source, current) && shown is not null
            && (current is { IsValid: false } || _hpdEdit?.DraftErrors is { Count: > 0 }))
            return new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning,
                CadTexts.Format("HolidayPendant.Panel.ReadLastValid", shown.ResultVersion),
                "Design.HolidayPendant.Read." + id);
        return null;
    }

    /// <summary>
    /// Keys are sorted ordinally so one fix always gives the same string, e.g. changes {b.W=12.5,
    /// a.N=3} give "set:a.N=3;b.W=12.5". Numbers use the round-trip "R" format in the invariant
    /// culture, and a value of any other type is written as an empty string.
    /// </summary>
    internal static string HolidayPendantFixAction(HolidayPendantFix fix) =>
        "set:" + string.Join(';', fix.Changes.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + "=" + p.Value switch
            {
                TemplateNumberValue { Value: var v } => v.ToString("R", CultureInfo.InvariantCulture),
                TemplateIntegerValue { Value: var v } => v.ToString(CultureInfo.InvariantCulture),
                TemplateBooleanValue { Value: var v } => v ? "true" : "false",
                TemplateEnumValue { Value: var v } => v,
                TemplateTextValue { Value: var v } => v,
                _ => "",
            }));

    /// <summary>
    /// Fills the "issues" block with errors, a locate action, fix actions and status notices, and
    /// the "tips" block with warn and info notes. Either block is removed when it has nothing to
    /// show.
    /// </summary>
    private void RefreshHolidayPendantIssues(
        TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        HolidayPendantModel? model, bool pending, TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Turns an action string into an id fragment, e.g. "set:a.N=3;b.W=12.5" becomes
        // "set.a.N.3.b.W.12.5".
        string Id(string r) => r.Replace(':', '.').Replace('=', '.').Replace(';', '.');
        // While a model exists but is still being evaluated, the previous blocks stay held and
        // nothing below runs.
        if (pending && model is not null)
        {
            HoldTemplateResultBlocks(vm);
            return;
        }
        ReleaseTemplateResultBlocks(vm);
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        var errors = model is null ? [] : model.Errors.ToList();
        if (model is not null && !pending)
        {
            // At most three errors get their own notice; with five errors, three notices are
            // followed by one saying 2 more.
            for (var i = 0; i < Math.Min(3, errors.Count); i++)
                notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                        TemplateFieldPlace(vm, HolidayPendantFieldOf(errors[i].Field)),
                        HolidayPendantIssueText(errors[i].Code, errors[i].Message)),
                    "Design.HolidayPendant.Issue." + errors[i].Code));
            if (errors.Count > 3)
                notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Danger,
                    CadTexts.Format("HolidayPendant.Panel.MoreIssues", errors.Count - 3),
                    "Design.HolidayPendant.Issue.More"));
            // Locate always targets the first error's field.
            if (errors.Count > 0)
                actions.Add(new DeskPlateAction(CadTexts["PenHolder.Panel.Locate"],
                    new RelayCommand(() => HolidayPendantLocate(HolidayPendantFieldOf(errors[0].Field))),
                    "Design.HolidayPendant.Issue.Locate", "ghost"));
            // At most four fixes become actions; searching adds a notice that more fixes may still
            // appear.
            var (fixes, searching) = HolidayPendantFixesFor(values, model);
            foreach (var fix in fixes.Take(4))
            {
                var action = HolidayPendantFixAction(fix);
                actions.Add(new DeskPlateAction(HolidayPendantFixLabel(fix),
                    new RelayCommand(() => CorrectHolidayPendant(action)),
                    (fix.Bridge ? "Design.HolidayPendant.Fix.Bridge." : "Design.HolidayPendant.Fix.") + Id(action),
                    "soft"));
            }
            if (searching)
                notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                    CadTexts["HolidayPendant.Panel.FixSearching"],
                    "Design.HolidayPendant.Issue.FixSearching"));
        }
        else if (pending) notices.Add(new DeskPlateNotice(
            Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
            CadTexts["HolidayPendant.Panel.Evaluating"],
            "Design.HolidayPendant.Issue.Evaluating"));
        if (model is not null && !pending && model.IsValid && edit.State == TemplateEditState.Invalid
            && _hpdFailure is { } failure) notices.Add(new DeskPlateNotice(
                Brinelor.Desktop.App.Controls.PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(vm, failure.Field), failure.Message()),
                "Design.HolidayPendant.Issue.Geometry"));
        // Warn notes come before info notes. The dormant note is kept out of the tips, and notes
        // with the same code and message appear only once.
        DeskPlateNotice[] tips = model is not null && !pending
            ? model.Notes.Where(n => n.Level == "warn").Concat(
                    model.Notes.Where(n => n.Level == "info" && n.Code != "N-HPD-DORMANT"))
                .DistinctBy(n => n.Code + "|" + n.Message).Select(n => new DeskPlateNotice(
                    n.Level == "warn" ? Brinelor.Desktop.App.Controls.PpNoticeKind.Warning
                    : Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                    HolidayPendantTipText(n, model), "Design.HolidayPendant.Tip." + n.Code)).ToArray()
            : [];
        if (tips.Length == 0) vm.SetBlock("tips", null);
        else
        {
            var tipBlock = HpdBlock("tips");
            tipBlock.Notices = tips;
            tipBlock.Actions = [];
            tipBlock.Caption = "";
            vm.SetBlock("tips", tipBlock);
        }
        // The dormant note is shown as an issue warning instead of a tip.
        if (model?.Notes.FirstOrDefault(n => n.Code == "N-HPD-DORMANT") is { } dormant)
            notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning,
                HolidayPendantIssueText(dormant.Code, dormant.Message),
                "Design.HolidayPendant.Issue.Dormant"));
        if (notices.Count == 0 && actions.Count == 0) vm.SetBlock("issues", null);
        else
        {
            // The caption is empty when there are no errors. It uses the fix caption when any
            // "soft" action, meaning a fix, was added, and the no-fix caption otherwise, so the
            // tone strings set above decide this.
            var repairs = actions.Any(a => a.Tone == "soft");
            var issueBlock = HpdBlock("issues");
            issueBlock.Caption = errors.Count == 0 ? "" : repairs
                ? CadTexts["HolidayPendant.Panel.FixCaption"] : CadTexts["PenHolder.Panel.FixNone"];
            issueBlock.Notices = notices;
            issueBlock.Actions = actions;
            vm.SetBlock("issues", issueBlock);
        }
    }

    /// <summary>
    /// A null or empty field name falls back to "b.L" before BaseOf is applied.
    /// </summary>
    private static string HolidayPendantFieldOf(string? field) =>
        HolidayPendantTemplateDefinition.BaseOf(string.IsNullOrEmpty(field) ? "b.L" : field);

    /// <summary>
    /// A note whose code is "N-HPD-" plus an upper-cased evidence kind plus "-STALE" or
    /// "-INCOMPLETE" is described from that kind's evidence. For kind "x", that means
    /// "N-HPD-X-STALE". If the model has no evidence for the kind, the search goes on and ends in
    /// the plain issue text.
    /// </summary>
    private string HolidayPendantTipText(HolidayPendantIssue note, HolidayPendantModel model)
    {
        foreach (var kind in HolidayPendantTemplateDefinition.EvidenceKinds)
        {
            var prefix = kind.ToUpperInvariant();
            if (note.Code == "N-HPD-" + prefix + "-STALE"
                || note.Code == "N-HPD-" + prefix + "-INCOMPLETE"
                ) if (model.Evidence.TryGetValue(kind, out var proof))
                return CadTexts.Format("HolidayPendant.Evidence.Tip",
                    HolidayPendantEvidenceText(proof, true));
        }
        return HolidayPendantIssueText(note.Code, note.Message);
    }

    /// <summary>
    /// The label and verify text are joined by the localized separator.
    /// </summary>
    private string HolidayPendantFixLabel(HolidayPendantFix fix) =>
        HolidayPendantArgumentText(fix.Label) + CadTexts["HolidayPendant.Fix.Separator"]
        + HolidayPendantArgumentText(fix.Verify);

    /// <summary>
    /// Resets the block before copying the given sequences into new collections, so fields that are
    /// not set here do not keep values from the last refresh.
    /// </summary>
    private DeskPlateBlockViewModel HpdReadout(string id, IEnumerable<DeskPlateLine> lines,
        IEnumerable<DeskPlateNotice> notices)
    {
        var block = HpdBlock(id);
        HpdClear(block);
        block.Lines = [.. lines];
        block.Notices = [.. notices];
        return block;
    }
}
