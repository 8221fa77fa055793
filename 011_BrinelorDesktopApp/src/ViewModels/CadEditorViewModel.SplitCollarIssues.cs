/*
 * Builds the split-collar panel's "issues", "tips" and "summary" blocks from an evaluation model,
 * lets the user jump to an issue's field or adopt a suggested fix, and pre-evaluates instances in
 * the background. RefreshSplitCollarIssues turns errors into danger notices with locate and fix
 * actions. It adds lock, geometry-failure and output-gate notices, and sends non-gating warnings
 * and dormant fields to a separate tips block. Applying a fix snapshots the values and awaits a
 * confirmation dialog, then checks that the edit session, panel and value semantics are unchanged
 * before applying. Warming is deduplicated through _sclWarmKey and refreshes the dependent views
 * only if the project owner is unchanged when it finishes.
 */
using System.Globalization;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Deferred message set when a fix is adopted; the text is produced only when the delegate is
    /// called.
    /// </summary>
    private Func<string>? _sclNote;
    /// <summary>
    /// Last geometry failure. Its first item is passed to TemplateFieldPlace as the place, and
    /// Cause is called only when the notice is built.
    /// </summary>
    private (string Message, Func<string> Cause, IReadOnlyList<string>? AffectedArguments)? _sclFailure;
    /// <summary>
    /// Key of the warm-up most recently started; used to skip repeat requests for the same instance
    /// state.
    /// </summary>
    private string? _sclWarmKey;
    private void RefreshSplitCollarIssues(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        TorviNia.Geometry.Templates.SplitCollar.SplitCollarEvaluation? model, bool pending,
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit)
    {
        // While a re-evaluation is pending and an earlier model exists, the current result blocks
        // are held and nothing is rebuilt; otherwise they are released and rebuilt below.
        if (pending && model is not null) { HoldTemplateResultBlocks(vm); return; }
        ReleaseTemplateResultBlocks(vm);
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        // With no model the list is empty, which later makes the issues caption empty.
        var issues = model is null ? [] : model.Errors.ToList();

        if (model is not null && !pending)
        {
            // At most three errors get their own notice. For example, 5 errors give 3 notices plus
            // one "more" notice carrying 2.
            var shown = Math.Min(3, issues.Count);
            for (var i = 0; i < shown; i++)
            {
                var issue = issues[i];
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause", SplitCollarIssuePlace(vm, issue), SplitCollarIssueText(issue)),
                    "Design.SplitCollar.Issue." + issue.Code));
            }
            if (issues.Count > 3)
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, SclF("Design.SplitCollar.Panel.MoreIssues", issues.Count - 3), "Design.SplitCollar.Issue.More"));
            // Each returned fix carries the index of the issue it answers; searching is true while
            // suggestions are still being looked for.
            var (fixes, searching) = SplitCollarFixesFor(values, model);
            // A single issue reads "Locate", several name their place; action ids never repeat.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // Tries the id as given, then appends ".2", ".3" and so on until the set accepts it.
            // For example, if "X" and "X.2" are taken, the result is "X.3".
            static string Unique(string id, HashSet<string> ids)
            {
                var unique = id;
                for (var sequence = 2; !ids.Add(unique); sequence++) unique = id + "." + sequence.ToString(CultureInfo.InvariantCulture);
                return unique;
            }
            for (var i = 0; i < shown; i++)
            {
                var issue = issues[i];
                var label = shown == 1 ? SclT("Design.SplitCollar.Panel.Locate") : SclF("Design.SplitCollar.Panel.LocateAt", SplitCollarIssuePlace(vm, issue));
                // The first issue uses the plain locate id and later ones append their code;
                // Unique still guards against two issues sharing a code.
                actions.Add(new DeskPlateAction(label, new AsyncRelayCommand(() => CorrectSplitCollarIssueAsync(issue)), Unique(i == 0 ? "Design.SplitCollar.Issue.Locate" : "Design.SplitCollar.Issue.Locate." + issue.Code, ids), "ghost"));
                // Up to three fixes per shown issue, each with tone "soft"; that tone is what the
                // caption check further down looks for.
                foreach (var fix in fixes.Where(f => f.Index == i).Select(f => f.Fix).Take(3))
                    actions.Add(new DeskPlateAction(SplitCollarFixLabel(fix), new AsyncRelayCommand(() => ApplySplitCollarFixAsync(fix)), Unique("Design.SplitCollar.Fix." + SplitCollarFixId(fix), ids), "soft"));
            }
            if (searching)
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info, SclT("Design.SplitCollar.Panel.FixSearching"), "Design.SplitCollar.Issue.FixSearching"));
        }
        else if (pending)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, SclT("Design.SplitCollar.Panel.Evaluating"), "Design.SplitCollar.Issue.Evaluating"));
        }
        // A lock notice goes first and suppresses the geometry-failure notice. That notice appears
        // only when the model can complete but the edit session is invalid.
        if (_sclLockBlock is { } lockBlock)
            notices.Insert(0, new DeskPlateNotice(PpNoticeKind.Danger, SplitCollarLockMessageText(lockBlock), "Design.SplitCollar.Issue.Locked"));
        else if (model is not null && !pending && model.CanComplete && edit.State == TemplateEditState.Invalid && _sclFailure is { } failure)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, failure.Item1), failure.Cause()),
                "Design.SplitCollar.Issue.Geometry"));
        // Gated warnings are listed once here; the tip lane carries only the non-gating ones.
        if (model is not null && !pending && model.OutputGate.Count > 0)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                SclF("Design.SplitCollar.Panel.OutputGate", string.Join(SclT("Design.SplitCollar.Arg.ClauseSeparator"), model.OutputGate.Select(SplitCollarIssueText))),
                "Design.SplitCollar.Issue.OutputGate"));
        // Tips hold only warnings that do not gate output, with duplicates of the same code and
        // message collapsed to one.
        DeskPlateNotice[] tipNotices = model is not null && !pending
            ? model.Warnings.Where(n => !n.OutputGate)
                .DistinctBy(n => n.Code + "|" + n.Message)
                .Select(n => new DeskPlateNotice(PpNoticeKind.Warning, SplitCollarIssueText(n), "Design.SplitCollar.Tip." + n.Code))
                .ToArray()
            : [];
        // Dormant fields are named in a single tip line, never as a blocker.
        if (model is not null && !pending)
        {
            // Fields whose values have no effect on the current configuration are gathered into
            // one informational tip, with their labels joined by the list separator.
            var dormant = TorviNia.Core.Templates.SplitCollarParameterResolver.DormantErrors(
                values, SplitCollarRawInputs());
            if (dormant is not null && dormant.Count > 0)
                tipNotices = tipNotices.Append(new DeskPlateNotice(PpNoticeKind.Info,
                    SclF("Design.SplitCollar.Panel.DormantFields", dormant.Count,
                        string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"), dormant.Keys.Select(SplitCollarFieldLabel))),
                    "Design.SplitCollar.Tip.Dormant")).ToArray();
        }
        // An empty tip list removes the tips block rather than showing an empty one.
        if (tipNotices.Length == 0) vm.SetBlock("tips", null);
        else
        {
            var tips = SclBlock("tips");
            tips.Notices = tipNotices;
            tips.Actions = [];
            tips.Caption = "";
            vm.SetBlock("tips", tips);
        }
        // Without notices or actions the issues block is removed entirely.
        if (notices.Count == 0 && actions.Count == 0) { vm.SetBlock("issues", null); return; }
        var block = SclBlock("issues");
        var anyFix = actions.Any(a => a.Tone == "soft");
        // The caption is empty when there are no errors; otherwise it says whether any fix action
        // was offered.
        block.Caption = issues.Count == 0 ? "" : anyFix ? SclT("Design.SplitCollar.Panel.FixCaption") : SclT("Design.SplitCollar.Panel.FixNone");
        block.Notices = notices;
        // When TryKeep reports false, the freshly built action list replaces the block's actions.
        if (!DeskPlateAction.TryKeep(block.Actions, actions)) block.Actions = actions;
        vm.SetBlock("issues", block);
    }

    /// <summary>
    /// The place is prefixed with the member's role name only for print roles when more than one
    /// item id is registered.
    /// </summary>
    private string SplitCollarIssuePlace(TemplateSettingsViewModel vm, TorviNia.Geometry.Templates.SplitCollar.SplitCollarIssue issue)
    {
        string place = TemplateFieldPlace(vm, SplitCollarIssueField(issue));
        if (issue.Role is { } role && TorviNia.Core.Templates.SplitCollarTemplateDefinition.IsPrintRole(role)
            && _sclItemIds.Count > 1) place = SclF("Design.SplitCollar.Panel.MemberPlace", SplitCollarRoleName(role), place);
        return place;
    }

    /// <summary>
    /// Nothing happens unless both an edit session and a panel exist. Both are captured so they can
    /// be compared after the dialog.
    /// </summary>
    internal async Task ApplySplitCollarFixAsync(TorviNia.Geometry.Templates.SplitCollar.SplitCollarFix fix)
    {
        if (_sclEdit is not { } edit || _sclPanel is not { } vm) return;
        var label = SplitCollarArgumentText(fix.Label);
        // Each explanatory line gets an indexed id, so repeated labels stay distinct.
        var details = fix.Lines
            .Select((line, i) => new DeskPlateLine(SclT("Design.SplitCollar.Fix.Line"), SplitCollarArgumentText(line), "Design.SplitCollar.Fix.Line." + i.ToString(CultureInfo.InvariantCulture)) { WrapLabel = true })
            .ToList();
        if (fix.Solved.Length > 0)
            details.Add(new DeskPlateLine(SclT("Design.SplitCollar.Fix.Solved"), SplitCollarArgumentText(fix.Solved), "Design.SplitCollar.Fix.Solved") { WrapLabel = true });
        if (fix.Eligibility.Length > 0)
            details.Add(new DeskPlateLine(SclT("Design.SplitCollar.Fix.Eligibility"), SplitCollarArgumentText(fix.Eligibility), "Design.SplitCollar.Fix.Eligibility") { WrapLabel = true });

        // Snapshot taken before the dialog so a change made meanwhile can be detected.
        var before = SplitCollarValues();
        // The edit session or panel may have changed while the dialog was open.
        if (await AskSplitCollarAsync(SclT("Design.SplitCollar.Fix.Title"),
            SclF("Design.SplitCollar.Fix.Body", label),
            "confirm", SclT("Design.SplitCollar.Fix.Confirm"), Array.Empty<(string Id, string Label, string Tone)>(), details) != "confirm"
            || !ReferenceEquals(edit, _sclEdit) || !ReferenceEquals(vm, _sclPanel)) return;
        // Same semantics = same geometry, even when the raw text changed: the
        // disciplined comparison decides staleness, not parameter equality.
        if (!TorviNia.Core.Templates.SplitCollarParameterResolver.SameSemantics(SplitCollarValues(), before))
        {
            // If the values changed in meaning while the dialog was open, the fix is dropped with
            // a stale-status message instead of being applied.
            vm.SetLocalizedStatus(() => SclT("Design.SplitCollar.Preset.Stale"));
            return;
        }
        // The note is set before the values are applied, under the "correction" reason, so the
        // adoption message is available to whatever that apply step refreshes.
        _sclNote = () => SclF("Design.SplitCollar.Host.FixAdopted", label);
        ApplySplitCollarSet(fix.Set.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal), "correction");
    }

    /// <summary>
    /// Wraps the synchronous locate so it fits AsyncRelayCommand.
    /// </summary>
    private Task CorrectSplitCollarIssueAsync(TorviNia.Geometry.Templates.SplitCollar.SplitCollarIssue issue)
    {
        LocateSplitCollarIssue(issue);
        return Task.CompletedTask;
    }

    // Selects the printed member the issue belongs to, then reveals its field or group.
    internal void LocateSplitCollarIssue(TorviNia.Geometry.Templates.SplitCollar.SplitCollarIssue issue)
    {
        if (_sclPanel is not { } vm) return;
        // The member is selected only if the role is a print role that has a registered item id.
        if (issue.Role is { } role && TorviNia.Core.Templates.SplitCollarTemplateDefinition.IsPrintRole(role) && _sclItemIds.ContainsKey(role))
            SelectSplitCollarMember(role);
        var (tab, group) = issue.Place;
        // A visible field is located directly. Otherwise the panel is refreshed first and then the
        // issue's tab and group are revealed.
        if (issue.Field is { Length: > 0 } field && vm.Fields.TryGetValue(field, out var control) && control.IsVisible)
            SplitCollarLocate(field);
        else
        {
            RefreshSplitCollarPanel();
            RevealSplitCollarGroup(tab, group);
        }
    }

    // The engine's own field wins when the panel shows it; otherwise the first visible
    // field from the issue's group outward, then the issue's field, then the body diameter.
    internal string SplitCollarIssueField(TorviNia.Geometry.Templates.SplitCollar.SplitCollarIssue issue)
    {
        // Without a panel the issue's own field is accepted as is; with one, the panel must
        // contain it.
        if (issue.Field is { Length: > 0 } field && (_sclPanel?.Fields.ContainsKey(field) ?? true)) return field;
        var (tabId, groupId) = issue.Place;
        var tab = SplitCollarSettingsPresentation.Definition.Tabs.FirstOrDefault(t => t.Id == tabId);
        var groups = tab is null ? [] : tab.Groups.ToList();
        var at = groups.FindIndex(g => g.Id == groupId);
        // Groups are searched from the issue's group outward: its own, then earlier ones nearest
        // first, then later ones. For example, with groups A,B,C,D and the issue in C, the order
        // is C,B,A,D. An unknown group searches all groups in order.
        var tail = at < 0 ? groups
            : groups.Skip(at).Take(1).Concat(groups.Take(at).Reverse()).Concat(groups.Skip(at + 1));
        // A field qualifies if it is not hidden and the panel is absent, lacks a control for it,
        // or shows that control.
        return tail.SelectMany(g => g.Fields).FirstOrDefault(f => !f.IsHidden && (_sclPanel is not { } p || !p.Fields.TryGetValue(f.ParameterId, out var c) || c.IsVisible))
            ?.ParameterId ?? issue.Field ?? "body.outerDiameter";
    }

    private IReadOnlyList<TorviNia.Core.Templates.TemplateValidationIssue> SplitCollarValidation(TorviNia.Geometry.Templates.SplitCollar.SplitCollarEvaluation model)
    {
        var issues = new List<TorviNia.Core.Templates.TemplateValidationIssue>();
        // Every engine error becomes a validation issue under its resolved field and native code.
        issues.AddRange(model.Errors.Select(i => new TorviNia.Core.Templates.TemplateValidationIssue(SplitCollarIssueField(i), i.NativeCode, i.Message)));
        return issues;
    }

    private static string SplitCollarFixLabel(TorviNia.Geometry.Templates.SplitCollar.SplitCollarFix fix)
        => fix.Verify.Length == 0 ? SplitCollarArgumentText(fix.Label) : SplitCollarArgumentText(fix.Label) + SclT("Design.SplitCollar.Fix.Separator") + SplitCollarArgumentText(fix.Verify);

    private void RefreshSplitCollarSummary(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        TorviNia.Geometry.Templates.SplitCollar.SplitCollarEvaluation? model,
        bool pending, TorviNia.Core.Templates.CadPartSetTemplateInstance? shown)
    {
        var block = SclBlock("summary");
        block.Lines = shown is null ? [] : SplitCollarSummaryLines(shown).ToArray();
        var notices = new List<DeskPlateNotice>();
        // The expected-result notice appears only when the shown instance was built from different
        // inputs. It is Info when the model is ok or pending and Warning otherwise. Envelope
        // dimensions are appended only for an ok, settled model with exactly three sizes.
        if (shown is not null && !SplitCollarSameInput(values, shown))
            notices.Add(new DeskPlateNotice((model?.Ok == true || pending) ? PpNoticeKind.Info : PpNoticeKind.Warning,
                (model is { Ok: false } && !pending ? CadTexts["PenHolder.Panel.Expected.Conflict"] : CadTexts["PenHolder.Panel.Expected.Pending"]) +
                (model is { Ok: true, EnvelopeSize: { Count: 3 } dims } && !pending ? CadTexts.Format("PenHolder.Panel.Expected.Value", SclT3(dims), shown.ResultVersion) : ""),
                "Design.SplitCollar.Summary.Expected"));
        // The limit-rule and candidate notices are always added, whatever the state.
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, SclT("Design.SplitCollar.Summary.LimitRule"), "Design.SplitCollar.Summary.LimitRule"));
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, SclT("Design.SplitCollar.Summary.Candidate"), "Design.SplitCollar.Summary.Candidate"));
        block.Notices = notices;
        block.Caption = "";
        vm.SetBlock("summary", block);
    }

    internal void WarmSplitCollar(TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
    {
        // The key combines the parameter evaluation key, the result version and the instance id in
        // "N" format. A change in any of them starts a new warm-up.
        var key = SplitCollarEvalKey(instance.Parameters, null) + "|" + instance.ResultVersion + "|" + instance.InstanceId.ToString("N");
        if (key == _sclWarmKey) return;
        _sclWarmKey = key;
        // Fire-and-forget; results reach the UI only through the cache and the refreshes below.
        _ = WarmSplitCollarAsync(instance, key);
    }

    private async Task WarmSplitCollarAsync(TorviNia.Core.Templates.CadPartSetTemplateInstance instance, string key)
    {
        // Captured so the refreshes are skipped if the project changed during evaluation.
        var owner = CadProjectOwner;
        var ok = true;
        try
        {
            var model = await TorviNia.Geometry.Templates.SplitCollar.SplitCollarEvaluator.EvaluateAsync(SplitCollarInputsFor(instance.Parameters, null));
            RememberSplitCollarEvaluation(SplitCollarEvalKey(instance.Parameters, null), model);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            ok = false;
        }
        // The key is cleared only if no newer warm-up replaced it, so the same state can be warmed
        // again later.
        if (_sclWarmKey == key) _sclWarmKey = null;
        if (!ok || owner != CadProjectOwner) return;
        // The warmed report now comes from the cache; refresh everything that reads it.
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        // Output choice labels are refreshed only while the preview is open and one of its choices
        // matches an output of this instance.
        if (IsCadOutputPreviewOpen && _cadOutputChoices.Any(c => instance.Outputs.Any(o => o.ItemId == c.Id)))
            RefreshCadOutputChoiceLabels();
        SchedulePreviewRefresh(true);
        if (_sclEdit is not null) RefreshSplitCollarPanel();
    }

    /// <summary>
    /// Same evaluation and caching as the background path, but awaited, with no exception filtering
    /// and no view refresh.
    /// </summary>
    internal async Task WarmSplitCollarForTestAsync(TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
    {
        var model = await TorviNia.Geometry.Templates.SplitCollar.SplitCollarEvaluator.EvaluateAsync(SplitCollarInputsFor(instance.Parameters, null));
        RememberSplitCollarEvaluation(SplitCollarEvalKey(instance.Parameters, null), model);
    }

    internal bool SplitCollarRadialView
        => _sclPanel?.Fields.TryGetValue("fit.deltaView", out var view) is true && view.Parameter.SelectedOption == "rad";

    // The reading is shown only on the report it answers (no model, no row).
    private static DeskPlateLine? SplitCollarReading(TorviNia.Geometry.Templates.SplitCollar.SplitCollarEvaluation? source, string key, string label, int digits = 3)
    {
        if (source is null) return null;
        var value = double.NaN;
        // The first derived reading whose key matches is used; a missing or non-finite value
        // yields no line. A found value is rounded to the given digits and shown in mm.
        foreach (var (itemKey, reading) in TorviNia.Core.Templates.SplitCollarTemplateDefinition.DerivedReadings(source.Chain))
            if (itemKey == key) { value = reading; break; }
        if (!double.IsFinite(value)) return null;
        return new DeskPlateLine(label,
            TorviNia.Core.Templates.SplitCollarParameterResolver.R(value, digits) + " mm",
            "Design.SplitCollar.Derived." + key) { WrapLabel = true };
    }
}
