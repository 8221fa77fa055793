/*
 * Builds the napkin ring template panel's issues, tips and summary blocks from an evaluation
 * result, turns suggested fixes into confirmable actions, and applies a confirmed fix set to the
 * live parameter values. Refresh methods read the evaluation, the current values and the edit
 * session, then hand each finished block to the settings view model, or null to remove it. A fix
 * goes from its action through a confirmation dialog to ApplyNapkinRingSet, which writes only the
 * changed values. The dialog step checks that _nkrEdit, _nkrPanel and the values are unchanged
 * after the await. Warming is deduplicated through _nkrWarmKey.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.NapkinRing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// True only while ApplyNapkinRingSet resolves and discards drafts, and reset in a finally
    /// block even if one of those calls throws.
    /// </summary>
    private bool _nkrUpdating;

    // 预热去重键 = 求值键 + 结果对象版本 + InstanceId。
    private string? _nkrWarmKey;

    /// <summary>
    /// Sorts keys ordinally and appends the round-trip text of numeric values, so {b: 2.5, a: enum}
    /// gives "a.b.2.5". Different fixes can yield the same id, so callers must make keys unique
    /// themselves.
    /// </summary>
    private static string NapkinRingFixId(NapkinRingFix fix) =>
        string.Join(".", fix.Set
            .OrderBy(static p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + (p.Value is TemplateNumberValue n ? "." + n.Value.ToString("R", CultureInfo.InvariantCulture) : "")));

    private void RefreshNapkinRingIssues(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        NapkinRingEvaluation? model, bool pending,
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // If an evaluation is pending but an older model exists, the current blocks are held as
        // they are. A pending call with no model falls through and shows the evaluating notice.
        if (pending && model is not null) { HoldTemplateResultBlocks(vm); return; }
        ReleaseTemplateResultBlocks(vm);
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        // With no model there are no errors, so the issues caption below stays empty.
        var errors = model is null
            ? new List<NapkinRingIssue>()
            : model.Errors.ToList();
        if (model is not null && !pending)
        {
            // Only the first three errors get their own notice. With five errors, three are listed
            // and the "more" notice reports 2.
            for (var i = 0; i < Math.Min(3, errors.Count); i++)
            {
                var e = errors[i];
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                        TemplateFieldPlace(vm, NapkinRingIssueField(e)), NapkinRingIssueText(e)),
                    "Design.NapkinRing.Issue." + e.Code));
            }
            if (errors.Count > 3)
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    NkrF("Design.NapkinRing.Panel.MoreIssues", errors.Count - 3), "Design.NapkinRing.Issue.More"));
            // Locate always targets the first error; the command captures the list built here.
            if (errors.Count > 0)
                actions.Add(new DeskPlateAction(NkrT("Design.NapkinRing.Panel.Locate"),
                    new AsyncRelayCommand(() => CorrectNapkinRingIssueAsync(errors[0])),
                    "Design.NapkinRing.Issue.Locate", "ghost", ""));
            // Item1 holds the suggested fixes and Item2 says whether the fix search is still
            // running.
            var fn = NapkinRingFixesFor(values, model);
            var fixes = fn.Item1;
            var searching = fn.Item2;
            var fxked = new HashSet<string>(StringComparer.Ordinal);
            // At most four fixes become actions, keyed by their id so each action key is stable
            // across refreshes.
            foreach (var fix in fixes.Take(4))
            {
                var k = "Design.NapkinRing.Fix." + NapkinRingFixId(fix);
                // When two fixes share an id, the later ones get ".2", ".3" and so on. A second
                // "h.D.12" fix becomes "Design.NapkinRing.Fix.h.D.12.2".
                for (var q = 2; !fxked.Add(k); q++)
                    k = "Design.NapkinRing.Fix." + NapkinRingFixId(fix) + "." + q.ToString(CultureInfo.InvariantCulture);
                actions.Add(new DeskPlateAction(NapkinRingFixLabel(fix),
                    new AsyncRelayCommand(() => ApplyNapkinRingFixAsync(fix)), k, "soft", ""));
            }
            if (searching)
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    NkrT("Design.NapkinRing.Panel.FixSearching"), "Design.NapkinRing.Issue.FixSearching"));
        }
        else if (pending)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                NkrT("Design.NapkinRing.Panel.Evaluating"), "Design.NapkinRing.Issue.Evaluating"));
        }
        // A geometry failure is shown only when the evaluation itself is valid but the edit
        // session is still invalid.
        if (_nkrFailure is { } nb && model is { IsValid: true } && edit.State == TemplateEditState.Invalid)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(vm, nb.Key), nb.Reason()),
                "Design.NapkinRing.Issue.Geometry"));
        // Warnings and info-level notes are merged and deduplicated on code plus message, so a
        // repeated tip appears once.
        var noticeItems = model is not null && !pending
            ? model.Warnings.Concat(model.Notes.Where(static n => n.Level == "info"))
                .DistinctBy(static n => n.Code + "|" + n.Message)
                .Select(n => new DeskPlateNotice(n.IsWarning ? PpNoticeKind.Warning : PpNoticeKind.Info,
                    NapkinRingIssueText(n), "Design.NapkinRing.Tip." + n.Code)).ToArray()
            : Array.Empty<DeskPlateNotice>();
        if (model is not null && !pending)
        {
            // Dormant errors are counted into a single info tip instead of being listed one by
            // one.
            var frozen = NapkinRingParameterResolver.DormantErrors(values, NapkinRingRawInputs());
            if (frozen is { Count: > 0 })
                noticeItems = noticeItems.Concat(new[]
                {
                    new DeskPlateNotice(PpNoticeKind.Info,
                        NkrF("Design.NapkinRing.Panel.Dormant", frozen.Count),
                        "Design.NapkinRing.Tip.Dormant")
                }).ToArray();
        }
        if (noticeItems.Length == 0)
            vm.SetBlock("tips", null);
        else
        {
            var tips = NkrBlock("tips");
            tips.Notices = noticeItems;
            tips.Actions = Array.Empty<DeskPlateAction>();
            tips.Caption = "";
            vm.SetBlock("tips", tips);
        }
        if (notices.Count == 0 && actions.Count == 0)
        {
            vm.SetBlock("issues", null);
        }
        else
        {
            var blk = NkrBlock("issues");
            // Fix actions use the "soft" tone and Locate uses "ghost", so this tells whether any
            // fix was offered. The caption is empty without errors, otherwise it is the fix
            // caption or the no-fix caption.
            var blkedit = actions.Any(static a => a.Tone == "soft");
            blk.Caption = errors.Count == 0 ? "" : blkedit
                ? NkrT("Design.NapkinRing.Panel.FixCaption") : NkrT("Design.NapkinRing.Panel.FixNone");
            blk.Notices = notices;
            blk.Actions = actions;
            vm.SetBlock("issues", blk);
        }
    }

    /// <summary>
    /// Captures the values first so the change list and the staleness check after the dialog
    /// compare against the same snapshot.
    /// </summary>
    private async Task ApplyNapkinRingFixAsync(NapkinRingFix fix)
    {
        if (_nkrEdit is not { } edit || _nkrPanel is not { } vm) return;
        var before = NapkinRingValues();
        var changes = new List<DeskPlateLine>();
        // Numeric changes are listed first in ordinal key order, then enum and boolean switches.
        foreach (var (k, x) in fix.Set.OrderBy(static p => p.Key, StringComparer.Ordinal).Where(static p => p.Value is TemplateNumberValue))
        {
            // Shows "—" when the field had no numeric value before.
            var was = before.TryGetValue(k, out var o) && o is TemplateNumberValue nm ? NkrMm3(nm.Value) : "—";
            changes.Add(new DeskPlateLine(NapkinRingFieldLabel(k),
                NkrF("Design.NapkinRing.FixAsk.Change", was, NkrMm3(((TemplateNumberValue)x).Value)),
                "Design.NapkinRing.FixAsk.Field." + k));
        }
        foreach (var (k, x) in fix.Set.OrderBy(static p => p.Key, StringComparer.Ordinal).Where(static p => p.Value is TemplateEnumValue or TemplateBooleanValue))
            changes.Add(new DeskPlateLine(NapkinRingFieldLabel(k),
                NkrF("Design.NapkinRing.FixAsk.Change", NapkinRingSwitchValue(before, k), NapkinRingSwitchValue(fix.Set, k)),
                "Design.NapkinRing.FixAsk.Field." + k));
        if (fix.Ask is { } a)
        {
            changes.Add(new DeskPlateLine(NkrT("Design.NapkinRing.FixAsk.Item"), a.ItemId, "Design.NapkinRing.FixAsk.Item"));
            changes.Add(new DeskPlateLine(NkrT("Design.NapkinRing.FixAsk.Width"), NkrF("Design.NapkinRing.FixAsk.Change", NkrMm3(a.From), NkrMm3(a.To)), "Design.NapkinRing.FixAsk.Width"));
        }
        if (fix.EnvelopeBefore is not null && fix.EnvelopeAfter is not null)
            changes.Add(new DeskPlateLine(NkrT("Design.NapkinRing.FixAsk.Envelope"),
                NkrF("Design.NapkinRing.FixAsk.Change", NkrT3(fix.EnvelopeBefore), NkrT3(fix.EnvelopeAfter)), "Design.NapkinRing.FixAsk.Envelope"));
        changes.Add(new DeskPlateLine(NkrT("Design.NapkinRing.FixAsk.Verify"),
            NapkinRingArgumentText(fix.Verify), "Design.NapkinRing.FixAsk.Verify"));
        // The dialog awaits user input, so the panel or edit session may have been replaced
        // meanwhile. Anything other than "confirm", or a swapped instance, drops the fix.
        if (await AskNapkinRingAsync(
            NkrT("Design.NapkinRing.FixAsk.Title"),
            NkrF("Design.NapkinRing.FixAsk.Body", NapkinRingArgumentText(fix.Label)),
            "confirm", NkrT("Design.NapkinRing.FixAsk.Confirm"),
            Array.Empty<(string, string, string?)>(), changes) != "confirm"
            || !ReferenceEquals(edit, _nkrEdit) || !ReferenceEquals(vm, _nkrPanel)) return;
        // If values were edited while the dialog was open, the fix was computed for old input and
        // is refused with a stale status.
        if (NapkinRingParameterResolver.Canonical(NapkinRingValues())
            != NapkinRingParameterResolver.Canonical(before))
        { vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.Preset.Stale")); return; }
        ApplyNapkinRingSet(fix.Set);
    }

    /// <summary>
    /// Merges the set into the current values and applies only keys whose value actually differs.
    /// </summary>
    private void ApplyNapkinRingSet(IReadOnlyDictionary<string, TemplateParameterValue> set)
    {
        if (_nkrPanel is not { } vm || _nkrEdit is not { } edit) return;
        try
        {
            var clickBefore = NapkinRingValues();
            var corrected = NapkinRingParameterResolver.Apply(clickBefore, set);
            var changed = corrected.Keys.Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
            _nkrUpdating = true;
            try
            {
                // Changed fields that still carry draft errors have their drafts resolved and
                // discarded, so the stale draft text does not override the corrected value.
                foreach (var k in changed.Where(edit.DraftErrors.ContainsKey).Distinct())
                {
                    edit.ResolveDraft(k);
                    vm.DiscardDraft(k);
                }
            }
            finally
            {
                _nkrUpdating = false;
            }
            SetNapkinRingValues(changed.ToDictionary(k => k, k => corrected[k], StringComparer.Ordinal));
            // Passes the pre-change values so the step is recorded as a correction from that
            // state.
            NapkinRingStepChanged("correction", clickBefore);
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            // Only these four exception types become a status message; any other exception
            // propagates.
            vm.SetFailureStatus(ex);
        }
    }

    internal string NapkinRingIssueField(NapkinRingIssue issue)
    {
        // The issue's own field wins when the panel shows it or when no panel exists.
        if (issue.Field is { Length: > 0 } df
            && (_nkrPanel?.Fields.ContainsKey(df) ?? true))
            return df;
        var (tabId, groupId) = issue.Place;
        var g = NapkinRingSettingsPresentation.Definition.Tabs.FirstOrDefault(t => t.Id == tabId)?
            .Groups.ToList() ?? new List<TemplateSettingsGroup>();
        var gi = g.FindIndex(x => x.Id == groupId);
        // Searches the issue's group first, then earlier groups nearest-first, then later ones.
        // With groups A,B,C,D and group C, the order is C,B,A,D. An unknown group keeps the
        // defined order.
        var order = gi < 0 ? g
            : g.Skip(gi).Take(1).Concat(g.Take(gi).Reverse()).Concat(g.Skip(gi + 1));
        // Picks the first non-hidden field that the panel shows as visible or does not track.
        // Otherwise it falls back to the issue's field, and to "h.D" only when that field is null.
        return order.SelectMany(x => x.Fields).FirstOrDefault(f => !f.IsHidden
            && (_nkrPanel?.Fields.TryGetValue(f.ParameterId, out var vf) != true
                || vf.IsVisible))?.ParameterId ?? issue.Field ?? "h.D";
    }

    private IReadOnlyList<TemplateValidationIssue> NapkinRingValidation(NapkinRingEvaluation? model)
    {
        var list = new List<TemplateValidationIssue>();
        // Each error keeps its native code and message but is pinned to the field that
        // NapkinRingIssueField resolves.
        list.AddRange(model.Errors.Select(i => new TemplateValidationIssue(NapkinRingIssueField(i), i.NativeCode, i.Message)));
        return list;
    }

    private static string NapkinRingFixLabel(NapkinRingFix fix) =>
        NapkinRingArgumentText(fix.Label) + NkrT("Design.NapkinRing.Fix.Separator")
        + NapkinRingArgumentText(fix.Verify);

    private void RefreshNapkinRingSummary(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        NapkinRingEvaluation? model, bool pending, CadPartSetTemplateInstance? shown)
    {
        var block = NkrBlock("summary");
        // Without a shown instance the summary has no lines. Otherwise the bore lines come from
        // the instance's saved model.
        block.Lines = shown is null ? Array.Empty<DeskPlateLine>() : NapkinRingSummaryLines(shown)
            .Concat(NapkinRingSummaryBoreLines(NapkinRingSavedModel(shown)))
            .ToArray();
        var notices = new List<DeskPlateNotice>();
        // Shown only when the displayed result was built from different input. The notice is a
        // warning only when no valid model exists and nothing is pending, and the conflict text is
        // used only for an invalid, settled model.
        if (shown is not null && !NapkinRingSameInput(values, shown))
            notices.Add(new DeskPlateNotice(model is { IsValid: true } || pending
                    ? PpNoticeKind.Info : PpNoticeKind.Warning,
                CadTexts[model is { IsValid: false } && !pending
                    ? "PenHolder.Panel.Expected.Conflict" : "PenHolder.Panel.Expected.Pending"]
                + (model is { IsValid: true, EnvelopeSize.Count: 3 } && !pending
                    ? CadTexts.Format("PenHolder.Panel.Expected.Value", NkrT3(model.EnvelopeSize), shown.ResultVersion)
                    : ""), "Design.NapkinRing.Summary.Expected"));
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts.Format("PenHolder.Panel.DefaultRule", NapkinRingParameterResolver.R(90d)),
            "Design.NapkinRing.Summary.DefaultRule"));
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            NkrT("Design.NapkinRing.Panel.ReferenceNote"), "Design.NapkinRing.Summary.Reference"));
        block.Notices = notices;
        block.Caption = "";
        vm.SetBlock("summary", block);
    }

    /// <summary>
    /// Uses the device that is current at call time.
    /// </summary>
    private void WarmNapkinRing(CadPartSetTemplateInstance instance)
        => WarmNapkinRing(instance, NapkinRingCurrentDevice());

    private void WarmNapkinRing(CadPartSetTemplateInstance instance, NapkinRingDevice device)
    {
        // The key joins the evaluation cache key, result version and instance id, so a new result
        // version or instance warms again even with equal inputs.
        var warmKey =
            NapkinRingEvaluator.CacheKey(NapkinRingSavedInputs(instance), device)
            + "|" + instance.ResultVersion + "|" + instance.InstanceId.ToString("N");
        if (warmKey == _nkrWarmKey) return;
        // The key is stored before the asynchronous call, which is not awaited here, so repeated
        // calls with the same key do not start it again.
        _nkrWarmKey = warmKey;
        WarmNapkinRingAsync(instance, device, warmKey);
    }
}
