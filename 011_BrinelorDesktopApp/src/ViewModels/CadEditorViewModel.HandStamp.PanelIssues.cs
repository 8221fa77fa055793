/*
 * Builds the hand stamp template panel and applies the fixes it suggests. RefreshHandStampPanel
 * reads the current parameter values, chooses between the live evaluation and the saved instance's
 * model, derives one state text key, and refills the shared _hstHeader. It then passes the same
 * values, evaluation and pending flag to each block refresher in a fixed order.
 * RefreshHandStampIssues turns evaluation errors, suggested fixes and notes into the "issues" and
 * "tips" blocks. Each fix becomes an action that runs ApplyHandStampFixAsync, which may ask for
 * confirmation, checks that the session, panel and values have not changed, and then calls
 * CorrectHandStamp with the string built by HandStampFixAction.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// When non-null, this takes priority over every other state, so the panel shows the Blocked
    /// text.
    /// </summary>
    private string? _hstBlocked;

    /// <summary>
    /// Rebuilds the whole panel, but only while the hand stamp panel is the object shown as
    /// TemplateSettings and an edit session exists; otherwise it does nothing.
    /// </summary>
    private void RefreshHandStampPanel()
    {
        var vm = _hstPanel;
        if (vm is null || !ReferenceEquals(TemplateSettings, vm)) return;
        var edit = _hstEdit;
        if (edit is null) return;
        var values = HandStampValues();
        var (current, pending) = HandStampResultFor(values);
        // A fresh result is preferred over the session's committed instance; this instance
        // supplies the header envelope, the version and each member's revision.
        var instance = _hstResult ?? edit.Committed;
        var saved = instance is null ? null : HandStampSavedModel(instance);
        // A drawable current evaluation wins; otherwise the saved instance's model shows.
        var result = edit.DraftErrors.Count == 0 && current is not null && current.Drawable && !pending ? current : saved;
        if (instance is not null && saved is null)
            // backfill a saved instance with no live frame
            WarmHandStamp(instance);
        // The order of these checks sets precedence: blocked, importing, 2D content, evaluating,
        // awaited migration, and only then the session state. For example, a Draft session with a
        // pending evaluation reads Evaluating, and a Draft with errors reads Uncommitted instead
        // of Pending.
        string state = _hstBlocked is not null ? "DeskPlate.State.Blocked"
            : IsHandStampImportPending ? "Design.HandStamp.State.Importing"
            : HandStamp2DHasContent ? "Design.HandStamp.State.Edit2D"
            : pending ? "Design.HandStamp.State.Evaluating"
            : _hstAwait.HasValue ? "Design.HandStamp.State.AwaitMigration"
            : edit.State switch
            {
                TemplateEditState.Building => "DeskPlate.State.Building",
                TemplateEditState.Invalid => "Template.Host.State.Invalid",
                TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                TemplateEditState.Stale => "DeskPlate.State.Pending",
                _ when edit.CanUseCurrentResult => "DeskPlate.State.Valid",
                _ => "DeskPlate.State.Failed",
            };
        _hstHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _hstHeader.SuiteLine = CadTexts.Format("Design.HandStamp.Panel.SuiteLine", _hstName, HandStampPresetOf(values),
            HandStampChoiceName("pol", HandStampParameterResolver.Polarity(values)), HandStampOuterName(values));
        // Without an instance the summary shows only the state text; otherwise it shows the
        // env.x/y/z measurements (a missing key falls back to the value type's default), the
        // result version and the state.
        _hstHeader.SummaryLine = instance is null
            ? CadTexts.Format("DeskPlate.Header.NoResult", CadTexts[state])
            : CadTexts.Format("Design.HandStamp.Panel.Header", HstT3([
                    instance.Measurements.GetValueOrDefault("env.x"),
                    instance.Measurements.GetValueOrDefault("env.y"),
                    instance.Measurements.GetValueOrDefault("env.z")]),
                instance.ResultVersion, CadTexts[state]);
        // Chips are rebuilt from scratch on each refresh so they never pile up; NotifyMembers is
        // raised once, after members and regions are both added.
        _hstHeader.Members.Clear();
        bool asym = HandStampParameterResolver.Split(values);
        foreach (string role in HandStampTemplateDefinition.MembersOf(values))
        {
            var output = instance?.Output(role);
            // The badge is "v" plus the output revision, with a null revision showing as v1; a
            // role with no output shows the "new" text. A chip is marked selected only when no
            // region is selected and its role has focus.
            _hstHeader.Members.Add(new DeskPlateChip(HandStampRoleName(role, asym),
                output is not null ? "v" + output.Revision.GetValueOrDefault(1).ToString(CultureInfo.InvariantCulture) : CadTexts["Design.HandStamp.Panel.MemberNew"],
                "Design.HandStamp.Member." + role, new RelayCommand(() => FocusHandStampRole(role)),
                _hstRegion is null && _hstFocusRole == role));
        }
        // The attached path shows only "attach." regions and every other path shows only the rest,
        // so the two region sets are never mixed.
        // The hand stamp has no attached path (no HandStampPath state or "attach." region exists in 016/019), so the other-path set is shown.
        foreach (string region in HandStampRegions.Where(candidate =>
            !candidate.StartsWith("attach.", StringComparison.Ordinal)))
            _hstHeader.Members.Add(new DeskPlateChip(CadTexts["Design.HandStamp.Region." + region], "",
                "Design.HandStamp.Region." + region, new RelayCommand(() => SelectHandStampRegion(region)),
                _hstRegion == region));
        _hstHeader.NotifyMembers();
        vm.HeaderContent = _hstHeader;
        RefreshHandStampIdentityBlock(vm);
        RefreshHandStampPresetBlock(vm, values);
        // Issues receive the live evaluation, not the chosen result, so errors describe the
        // current parameters even when the saved model is the one drawn.
        RefreshHandStampIssues(vm, values, current, pending, edit);
        RefreshHandStampShapeBlocks(vm, values, current, pending, result, instance);
        RefreshHandStampArtBlocks(vm, values, current, pending, result, instance);
        RefreshHandStampMoldBlocks(vm, values, current, pending, result, instance);
        RefreshHandStampSummary(vm, values, current, pending, instance);
        RefreshHandStampObservation();
        RefreshHandStamp2D();
    }

    /// Warns when the shown model is not the current evaluation's valid result: the current one
    /// conflicts (invalid, or a migration is still awaited), or the last valid instance stands in.
    private DeskPlateNotice? HandStampSourceNotice(HandStampEvaluation? current, bool pending, HandStampEvaluation? source, CadPartSetTemplateInstance? shown, string id)
    {
        // Nothing is reported while an evaluation is pending or when no model backs the section.
        if (pending || source is null) return null;
        // Here source is the current evaluation, so current is non-null; it is shown even though
        // it is invalid or a migration is still awaited.
        if (ReferenceEquals(source, current) && (!current.IsValid || _hstAwait.HasValue))
            return new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["Design.HandStamp.Panel.ReadCurrentConflict"], "Design.HandStamp.Read." + id);
        // The section shows a different model, such as the saved one. The warning names the shown
        // instance's version only when the current evaluation is invalid or the draft has errors.
        if (!ReferenceEquals(source, current) && shown is not null
            && (current is { IsValid: false } || _hstEdit?.DraftErrors is { Count: > 0 }))
            return new DeskPlateNotice(PpNoticeKind.Warning,
                CadTexts.Format("Design.HandStamp.Panel.ReadLastValid", shown.ResultVersion), "Design.HandStamp.Read." + id);
        return null;
    }

    /// <summary>
    /// Builds "set:" followed by key=value pairs in ordinal key order, joined by ';'. Numbers use
    /// round-trip "R" formatting, text is URI-escaped so ';' or '=' inside it cannot split pairs,
    /// and unknown value types become empty. For example, {b: integer 2, a: number 1.5} gives
    /// "set:a=1.5;b=2".
    /// </summary>
    internal static string HandStampFixAction(HandStampFix fix) =>
        "set:" + string.Join(";", fix.Set
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + "=" + (p.Value switch
            {
                TemplateNumberValue a => a.Value.ToString("R", CultureInfo.InvariantCulture),
                TemplateIntegerValue b => b.Value.ToString(CultureInfo.InvariantCulture),
                TemplateBooleanValue c => c.Value ? "true" : "false",
                TemplateEnumValue d => d.Value,
                TemplateTextValue e => Uri.EscapeDataString(e.Value),
                _ => "",
            })));

    /// <summary>
    /// Joins the sorted keys with '.', appending the value only for number values; {b: 2, a: 1.5}
    /// gives "a.1.5.b". Fixes with equal keys but non-number values therefore share an id.
    /// </summary>
    private static string HandStampFixId(HandStampFix fix) =>
        string.Join(".", fix.Set
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + (p.Value is TemplateNumberValue a ? "." + a.Value.ToString("R", CultureInfo.InvariantCulture) : "")));

    /// <summary>
    /// A pending evaluation over an existing model keeps the earlier blocks frozen; any other case
    /// releases them and rebuilds both the issues and the tips.
    /// </summary>
    private void RefreshHandStampIssues(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        HandStampEvaluation? model, bool pending, TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // a pending evaluation over a known model keeps the previous result blocks
        if (pending && model is not null)
        {
            HoldTemplateResultBlocks(vm);
            return;
        }
        ReleaseTemplateResultBlocks(vm);
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        // With no model the error list is empty, so the caption below stays blank.
        var errors = model is null ? new List<HandStampIssue>() : model.Errors.ToList();
        if (model is not null && !pending)
        {
            // Only the first three errors become danger notices, each placed at its parameter
            // field.
            for (int k = 0; k < Math.Min(3, errors.Count); k++)
            {
                var issue = errors[k];
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, HandStampIssueField(issue)), HandStampIssueText(issue)),
                    "Design.HandStamp.Issue." + issue.Code));
            }
            // For example, five errors give three notices and one "more" notice carrying 2.
            if (errors.Count > 3)
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("Design.HandStamp.Panel.MoreIssues", errors.Count - 3), "Design.HandStamp.Issue.More"));
            // Locate always targets the first error's field.
            if (errors.Count > 0)
                actions.Add(new DeskPlateAction(CadTexts["Design.HandStamp.Panel.Locate"],
                    new AsyncRelayCommand(() => CorrectHandStampLocateAsync(HandStampIssueField(errors[0]))),
                    "Design.HandStamp.Issue.Locate", "ghost", ""));
            var (fixes, searching) = HandStampFixesFor(values, model);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // At most four fixes become actions. A repeated id gets ".2", then ".3", and so on, so
            // every action id stays unique.
            foreach (var fix in fixes.Take(4))
            {
                string action = HandStampFixAction(fix);
                string id = "Design.HandStamp.Fix." + HandStampFixId(fix);
                int suffix = 2;
                while (!ids.Add(id))
                {
                    id = "Design.HandStamp.Fix." + HandStampFixId(fix) + "." + suffix.ToString(CultureInfo.InvariantCulture);
                    suffix++;
                }
                actions.Add(new DeskPlateAction(HandStampFixLabel(fix),
                    new AsyncRelayCommand(() => ApplyHandStampFixAsync(fix, action)), id, "soft", ""));
            }
            // The fix search is still running, so the list above may be incomplete.
            if (searching)
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.Panel.FixSearching"], "Design.HandStamp.Issue.FixSearching"));
        }
        else if (pending)
        {
            // Reached only when pending with no model, because a pending run over a model returned
            // earlier.
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.Panel.Evaluating"], "Design.HandStamp.Issue.Evaluating"));
        }
        // The evaluation itself is valid, but the session is Invalid and a recorded geometry
        // failure explains why.
        if (model is not null && !pending && model.IsValid && edit.State == TemplateEditState.Invalid && _hstFailure is { } failure)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, failure.Field), failure.Cause()),
                "Design.HandStamp.Issue.Geometry"));
        // Warnings come before infos. DistinctBy keeps the first entry for each code and message,
        // so a warning wins over an info that repeats it.
        DeskPlateNotice[] tips = model is not null && !pending
            ? [.. model.Notes
                .Where(n => n.Level == "warn")
                .Concat(model.Notes.Where(n => n.Level == "info"))
                .DistinctBy(n => n.Code + "|" + n.Message)
                .Select(n => new DeskPlateNotice(
                    n.Level == "warn" ? PpNoticeKind.Warning : PpNoticeKind.Info,
                    HandStampIssueText(n), "Design.HandStamp.Tip." + n.Code))]
            : [];
        // An empty tip list removes the tips block rather than showing an empty one.
        if (tips.Length == 0)
        {
            vm.SetBlock("tips", null);
        }
        else
        {
            var block = HstBlock("tips");
            block.Notices = tips;
            block.Actions = [];
            block.Caption = "";
            vm.SetBlock("tips", block);
        }
        // The tips block is already settled at this point, so an empty issues block can simply be
        // removed.
        if (notices.Count == 0 && actions.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }
        var issues = HstBlock("issues");
        // Fix actions use the "soft" tone and Locate uses "ghost", so this checks for fixes only.
        // The caption says whether any errors have a fix.
        bool hasFix = actions.Any(a => a.Tone == "soft");
        issues.Caption = errors.Count == 0 ? ""
            : hasFix ? CadTexts["Design.HandStamp.Panel.FixCaption"]
            : CadTexts["Design.HandStamp.Panel.FixNone"];
        issues.Notices = notices;
        issues.Actions = actions;
        vm.SetBlock("issues", issues);
    }

    /// Applies a suggested fix. A fix that asks first shows its width, area and volume change;
    /// it is dropped when the user declines, the session or panel changed, or the values moved.
    private async Task ApplyHandStampFixAsync(HandStampFix fix, string action)
    {
        // The session and panel are captured so the identity checks after the await can detect a
        // switch.
        var edit = _hstEdit;
        var vm = _hstPanel;
        if (edit is null || vm is null) return;
        // Only fixes that carry an Ask are confirmed first; the others are applied at once.
        if (fix.Ask is { } ask)
        {
            // Snapshot of the values, used to detect edits made while the dialog was open.
            var before = HandStampValues();
            // The target width falls back to the global width when To is missing, and missing
            // numbers show as a dash through osc.
            var lines = new List<DeskPlateLine>
            {
                new DeskPlateLine(CadTexts["Design.HandStamp.FixAsk.Item"], ask.ItemId, "Design.HandStamp.FixAsk.Item"),
                new DeskPlateLine(CadTexts["Design.HandStamp.FixAsk.Width"],
                    CadTexts.Format("Design.HandStamp.FixAsk.WidthValue", osc(ask.From), osc(ask.To ?? ask.Global)),
                    "Design.HandStamp.FixAsk.Width"),
                new DeskPlateLine(CadTexts["Design.HandStamp.FixAsk.Area"],
                    CadTexts.Format("Design.HandStamp.FixAsk.Change", osc(ask.AreaBefore), osc(ask.AreaAfter)),
                    "Design.HandStamp.FixAsk.Area"),
                new DeskPlateLine(CadTexts["Design.HandStamp.FixAsk.Volume"],
                    CadTexts.Format("Design.HandStamp.FixAsk.Change", osc(ask.VolumeBefore), osc(ask.VolumeAfter)),
                    "Design.HandStamp.FixAsk.Volume"),
            };
            if (ask.SourceWidth is double sourceWidth)
                lines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.FixAsk.Source"], HstMm3(sourceWidth), "Design.HandStamp.FixAsk.Source"));
            // The fix is dropped unless the dialog returns exactly "confirm" and the same session
            // and panel are still current.
            if (await AskHandStampAsync(CadTexts["Design.HandStamp.FixAsk.Title"],
                    CadTexts.Format("Design.HandStamp.FixAsk.Body", HandStampArgumentText(fix.Label)),
                    "confirm", CadTexts["Design.HandStamp.FixAsk.Confirm"], [], lines, true, null) != "confirm"
                || !ReferenceEquals(edit, _hstEdit) || !ReferenceEquals(vm, _hstPanel))
                return;
            // Values are compared in canonical form, so only a real parameter change during the
            // dialog marks the fix as stale.
            if (HandStampParameterResolver.Canonical(HandStampValues(), null) != HandStampParameterResolver.Canonical(before, null))
            {
                vm.SetLocalizedStatus(() => CadTexts["Design.HandStamp.Preset.Stale"]);
                return;
            }
        }
        // The action string is the one HandStampFixAction built when the issues block was filled.
        CorrectHandStamp(action);

        // Formats a present value with HstMm3 and an absent one as an em dash.
        static string osc(double? value) => value is { } v ? HstMm3(v) : "—";
    }
}
