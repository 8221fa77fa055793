/*
 * Rebuilds the bearing-housing template panel from the current parameter values. It first picks
 * which evaluation to read: the fresh one, or the model saved with the last accepted result when
 * the draft has errors, the evaluation is pending or it is not drawable. It then derives a single
 * state label and fills the header with member and region chips. After that it calls the block
 * refreshers in a fixed order. The issues refresher turns evaluation errors into at most three
 * located notices, each with up to three fix actions whose ids are built from the fix's sorted
 * parameter set. Fixes are applied through the shared parameter-set path, with a note for the
 * host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// When set, the panel reports the locked state ahead of every other state, and the issues
    /// block puts its message first as a danger notice.
    /// </summary>
    private Brinelor.Desktop.Cad.BearingHousingLockBlock? _brhLockBlock;
    /// <summary>
    /// Holds a candidate, build ticket and draft values together; while it has a value the state
    /// reads as awaiting migration unless locked, blocked or evaluating, and reading the current
    /// evaluation draws a conflict warning.
    /// </summary>
    private (Brinelor.Desktop.Cad.BearingHousingCandidate Candidate, TorviNia.Core.Templates.TemplateBuildTicket Ticket, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Draft)? _brhAwait;

    /// <summary>
    /// Does nothing unless this panel is the one currently shown in TemplateSettings and an edit
    /// session exists, so refreshes for a panel that is not on display are skipped.
    /// </summary>
    private void RefreshBearingHousingPanel()
    {
        var vm = _brhPanel;
        if (vm == null || !ReferenceEquals(vm, TemplateSettings) || _brhEdit is null) return;
        var edit = _brhEdit;
        var values = BearingHousingValues();
        var (current, pending) = BearingHousingResultFor(values);
        // shown is the last accepted result, taken from the panel's held result or else the
        // session's committed instance; it is null when nothing has been accepted yet.
        var shown = _brhResult ?? edit.Committed;
        // Reads the fresh evaluation only when it exists, is drawable, is not pending and the
        // draft has no errors; otherwise it falls back to the model saved with shown, or to null
        // when there is no shown result.
        var source = edit.DraftErrors.Count > 0 || current is null || !current.Drawable || pending
            ? shown is null ? null : BearingHousingSavedModel(shown)
            : current;
        // 成品改读必须是同一代已验证的基础形体证据；挂钩/停用状态变化后只能回到等待求值。
        if (shown is not null && source is null) WarmBearingHousing(shown);
        // The state label is chosen by priority: lock, block, pending evaluation, awaiting
        // migration, then edit state. For example, a draft with errors reads Uncommitted, a clean
        // draft and a stale state both read Pending, and any other state reads Valid only when its
        // result can be used.
        var state = _brhLockBlock is not null ? BrhT("Design.BearingHousing.State.Locked")
            : _brhBlocked != null ? CadTexts["DeskPlate.State.Blocked"]
            : pending ? BrhT("Design.BearingHousing.State.Evaluating")
            : _brhAwait.HasValue ? BrhT("Design.BearingHousing.State.AwaitMigration")
            : CadTexts[edit.State == TemplateEditState.Building ? "DeskPlate.State.Building"
                : edit.State == TemplateEditState.Invalid ? "Template.Host.State.Invalid"
                : edit.State == TemplateEditState.Draft ? edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending"
                : edit.State == TemplateEditState.Stale ? "DeskPlate.State.Pending"
                : edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed"];
        _brhHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _brhHeader.SuiteLine = BrhF("Design.BearingHousing.Panel.SuiteLine", _brhName, BearingHousingPresetOf(values),
            BearingHousingStructureName(BearingHousingParameterResolver.StructureKey(values)));
        // Without an accepted result the summary shows only the state; otherwise it shows the x, y
        // and z envelope measurements with the result version, and a missing key gives the
        // dictionary's default value.
        _brhHeader.SummaryLine = shown is null
            ? CadTexts.Format("DeskPlate.Header.NoResult", state)
            : BrhF("Design.BearingHousing.Panel.Header",
                BrhT3([shown.Measurements.GetValueOrDefault("envelope.x"),
                    shown.Measurements.GetValueOrDefault("envelope.y"),
                    shown.Measurements.GetValueOrDefault("envelope.z")]),
                shown.ResultVersion, state);
        var structure = BearingHousingParameterResolver.Structure(values);
        var members = new List<DeskPlateChip>();
        // Builds one chip per structural member: an existing output shows its revision, an output
        // without a revision shows v1, and a member without an output is labelled new.
        foreach (var member in BearingHousingParameterResolver.Members(values))
        {
            // 构件选区沿用 ItemId；未提交新验收结果时仍指向当前草稿 ID，确认失败不会丢掉选中目标。
            Guid? target = shown?.Output(member)?.ItemId
                ?? (_brhItemIds.TryGetValue(member, out var fresh) ? fresh : null);
            var output = shown?.Output(member);
            // The chip gets a select command only once the edit is applied, and it is marked
            // selected only when no region is active and its item is in the current design
            // selection.
            members.Add(new DeskPlateChip(
                BearingHousingRoleName(member, structure),
                output is null ? BrhT("Design.BearingHousing.Panel.MemberNew") : "v" + (output.Revision ?? 1).ToString(CultureInfo.InvariantCulture),
                "Design.BearingHousing.Member." + member,
                target is { } include && edit.IsApplied ? new RelayCommand(() => SelectDesignItems([include])) : null,
                _brhRegion is null && target is { } selected && _selectedDesignItemIds.Contains(selected)));
        }

        // Region chips are marked by group: every region in the same group as the active region is
        // highlighted, and an empty name is passed when no region is active, so the marking then
        // depends on what that empty name resolves to.
        var retainer = BearingHousingRegionGroup(_brhRegion ?? "");
        // An empty or unknown structure key falls back to S01 so region chips are still listed;
        // the retainer flag is passed along with it.
        foreach (var region in BearingHousingRegions(
                     BearingHousingParameterResolver.StructureKey(values) is { Length: > 0 } key
                         && BearingHousingTemplateDefinition.IsStructure(key) ? key : "S01",
                     BearingHousingParameterResolver.RetainerOn(values)))
        {
            members.Add(new DeskPlateChip(
                BrhT("Design.BearingHousing.Region." + region),
                "",
                "Design.BearingHousing.Region." + region,
                new RelayCommand(() => SelectBearingHousingRegion(region)),
                retainer is not null && BearingHousingRegionGroup(region) == retainer));
        }

        // When TryKeep reports that the existing chips cannot be kept, the collection is cleared
        // and refilled from the new list; NotifyMembers runs on both paths.
        if (!DeskPlateChip.TryKeep(_brhHeader.Members, members))
        {
            _brhHeader.Members.Clear();
            foreach (var member in members) _brhHeader.Members.Add(member);
        }
        _brhHeader.NotifyMembers();
        vm.HeaderContent = _brhHeader;
        RefreshBearingHousingIdentityBlock(vm);
        RefreshBearingHousingPresetBlock(vm, values);
        // The block refreshers run after the header in this order; the issues block receives the
        // edit session for its failure notice, while the result blocks receive both the fresh
        // evaluation and the source being read.
        RefreshBearingHousingIssues(vm, values, current, pending, edit);
        RefreshBearingHousingBrgBlocks(vm, values, current, pending, source, shown);
        RefreshBearingHousingSeatBlocks(vm, values, current, pending, source, shown);
        RefreshBearingHousingFitBlocks(vm, values, current, pending, source, shown);
        RefreshBearingHousingRecordBlocks(vm, values, current, pending, source, shown);
        RefreshBearingHousingViewBlocks(vm, values, current, pending, source, shown);
        RefreshBearingHousingSummary(vm, values, current, pending, shown);
        RefreshBearingHousingFooter(vm);
        RefreshBearingHousingObservation();
    }

    /// <summary>
    /// Returns a warning for a result block about which evaluation it reads, or null when
    /// evaluation is pending or nothing is read.
    /// </summary>
    private DeskPlateNotice? BearingHousingSourceNotice(BearingHousingEvaluation? current, bool pending,
        BearingHousingEvaluation? source, TorviNia.Core.Templates.CadPartSetTemplateInstance? shown, string id)
    {
        if (pending || source is null)
        {
            return null;
        }
        // Reading the fresh evaluation is flagged when it is invalid or a migration is awaited.
        if (ReferenceEquals(source, current))
        {
            return (!current.IsValid || _brhAwait.HasValue)
                ? new DeskPlateNotice(PpNoticeKind.Warning,
                    BrhT("Design.BearingHousing.Panel.ReadCurrentConflict"),
                    "Design.BearingHousing.Read." + id)
                : null;
        }

        // Reading the saved model is flagged with the accepted result version only when the fresh
        // evaluation is invalid or the draft has errors; a fresh evaluation that is missing or
        // merely not drawable gives no notice.
        return !ReferenceEquals(source, current)
               && shown is not null
               && (current is { IsValid: false } || _brhEdit?.DraftErrors is { Count: > 0 })
            ? new DeskPlateNotice(PpNoticeKind.Warning,
                BrhF("Design.BearingHousing.Panel.ReadLastValid", shown.ResultVersion),
                "Design.BearingHousing.Read." + id)
            : null;
    }

    /// <summary>
    /// Encodes a fix as a command string: keys are sorted ordinally and written as key=value joined
    /// by semicolons, numbers use round-trip invariant form, text is URI-escaped and other value
    /// types are empty. For example, a=true and b=1.5 give set:a=true;b=1.5.
    /// </summary>
    internal static string BearingHousingFixAction(TorviNia.Geometry.Templates.BearingHousing.BearingHousingFix fix)
    {
        return "set:" + string.Join(";", fix.Set.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + "=" + (p.Value switch
            {
                TemplateNumberValue number => number.Value.ToString("R", CultureInfo.InvariantCulture),
                TemplateIntegerValue integer => integer.Value.ToString(CultureInfo.InvariantCulture),
                TemplateBooleanValue flag => flag.Value ? "true" : "false",
                TemplateEnumValue choice => choice.Value,
                TemplateTextValue text => Uri.EscapeDataString(text.Value),
                _ => ""
            })));
    }

    /// <summary>
    /// Builds an id from the sorted keys, appending a round-trip value only for numbers: a=true and
    /// b=2 give a.b.2. Fixes that differ only in non-number values therefore share an id and rely
    /// on Unique for a suffix.
    /// </summary>
    private static string BearingHousingFixId(TorviNia.Geometry.Templates.BearingHousing.BearingHousingFix fix)
    {
        return string.Join(".", fix.Set.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + (p.Value is TorviNia.Core.Templates.TemplateNumberValue n
                ? "." + n.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "")));
    }

    /// <summary>
    /// Fills the issues and tips blocks from one evaluation, combining error notices, locate and
    /// fix actions, lock or geometry failure notices, and tips.
    /// </summary>
    private void RefreshBearingHousingIssues(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        BearingHousingEvaluation? model, bool pending,
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit)
    {
        // 挂钩/停用后的等待轮写「待求值 + 灰动作」就够了；上一版的问题文字与定位动作被
        // 写动之前一步的值推定出来、落在新生效的按键上，是错位误导，不得保留。
        if (pending && model is not null) { HoldTemplateResultBlocks(vm); return; }
        // Result blocks are released on every path that gets past the hold above.
        ReleaseTemplateResultBlocks(vm);
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        var errors = model?.Errors.ToList() ?? new List<TorviNia.Geometry.Templates.BearingHousing.BearingHousingIssue>();
        if (model is not null && !pending)
        {
            // shown caps both the notice loop and the action loop, so errors beyond the third only
            // count toward the more-issues notice: five errors give three notices plus one saying
            // 2 more.
            var shown = Math.Min(3, errors.Count);
            for (int issue = 0; issue < shown; issue++)
            {
                var item = errors[issue];
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                        TemplateFieldPlace(vm, BearingHousingIssueField(item)), BearingHousingIssueText(item)),
                    "Design.BearingHousing.Issue." + item.Code));
            }
            if (errors.Count > 3)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    BrhF("Design.BearingHousing.Panel.MoreIssues", errors.Count - 3),
                    "Design.BearingHousing.Issue.More"));
            }

            // Proposals pair an error index with a fix; a true searching flag adds an info notice
            // after the actions.
            var (proposals, searching) = BearingHousingFixesFor(values, model);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // Keeps action ids unique within this refresh by appending a counter: a second X
            // becomes X.2 and a third becomes X.3.
            string Unique(string id)
            {
                var candidate = id;
                for (int suffix = 2; !ids.Add(candidate); suffix++) candidate = id + "." + suffix.ToString(CultureInfo.InvariantCulture);
                return candidate;
            }

            for (int issue = 0; issue < shown; issue++)
            {
                var item = errors[issue];
                // With a single error the locate label is plain; with several, each label names
                // its field. Only the first error uses the bare locate id.
                var location = shown == 1 ? BrhT("Design.BearingHousing.Panel.Locate")
                    : BrhF("Design.BearingHousing.Panel.LocateAt", TemplateFieldPlace(vm, BearingHousingIssueField(item)));
                actions.Add(new DeskPlateAction(location, new AsyncRelayCommand(() => CorrectBearingHousingIssueAsync(item)),
                    Unique(issue == 0 ? "Design.BearingHousing.Issue.Locate" : "Design.BearingHousing.Issue.Locate." + item.Code), tone: "ghost"));
                // Only fixes proposed for this error index are shown, at most three, and their
                // soft tone is what later marks the block as having fixes.
                foreach (var fix in proposals.Where(f => f.Item1 == issue).Select(f => f.Item2).Take(3))
                {
                    actions.Add(new DeskPlateAction(BearingHousingFixLabel(fix),
                        new AsyncRelayCommand(() => ApplyBearingHousingFixAsync(fix)),
                        Unique("Design.BearingHousing.Fix." + BearingHousingFixId(fix)), tone: "soft"));
                }
            }

            if (searching)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    BrhT("Design.BearingHousing.Panel.FixSearching"), "Design.BearingHousing.Issue.FixSearching"));
            }
        }
        else if (pending)
        {
            // Reached only when pending with no evaluation, since pending with a model returned
            // early.
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                BrhT("Design.BearingHousing.Panel.Evaluating"), "Design.BearingHousing.Issue.Evaluating"));
        }

        // 锁定态把前置阻断放在最前面说明。
        if (_brhLockBlock is not null)
        {
            notices.Insert(0, new DeskPlateNotice(PpNoticeKind.Danger,
                BearingHousingArgumentText(_brhLockBlock.Message), "Design.BearingHousing.Issue.Locked"));
        }
        // 几何生成失败就是失败，不是「建议改参数」：有则写明一处失败原因。
        else if (model is not null && !pending && model.CanComplete
                 && edit.State == TorviNia.Core.Templates.TemplateEditState.Invalid
                 && _brhFailure is { } bearingFailure)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, bearingFailure.Title),
                    bearingFailure.Body()),
                "Design.BearingHousing.Issue.Geometry"));
        }

        // Tips combine warnings with informational notes, drop repeats that share both code and
        // message, and appear only for a finished evaluation.
        var notes = model is not null && !pending
            ? model.Warnings.Concat(model.Notes.Where(n => n.IsInfo)).DistinctBy(n => n.Code + "|" + n.Message)
                .Select(n => new DeskPlateNotice(n.IsWarning ? PpNoticeKind.Warning : PpNoticeKind.Info, BearingHousingIssueText(n), "Design.BearingHousing.Tip." + n.Code)).ToArray()
            : Array.Empty<DeskPlateNotice>();
        // 静默死值只提示一条，不给修正。
        if (model is not null && !pending && BearingHousingParameterResolver.DormantErrors(values,
                BearingHousingRawInputs()) is { Count: > 0 } dormantBad)
            notes = notes.Append(new DeskPlateNotice(PpNoticeKind.Info,
                BrhF("Design.BearingHousing.Panel.Dormant", dormantBad.Count), "Design.BearingHousing.Tip.Dormant")).ToArray();
        // An empty tips list removes the block rather than showing an empty one.
        if (notes.Length == 0) vm.SetBlock("tips", null);
        else
        {
            var b = BrhBlock("tips");
            b.Notices = notes;
            b.Actions = [];
            b.Caption = "";
            vm.SetBlock("tips", b);
        }
        // With no notices and no actions the issues block is removed, and the caption and action
        // handling below are skipped.
        if (notices.Count == 0 && actions.Count == 0) { vm.SetBlock("issues", null); return; }
        var issueBlock = BrhBlock("issues");
        bool hasFix = actions.Any(a => a.Tone == "soft");
        // The caption is empty when there are no errors, for example when only a lock or
        // evaluating notice is present; otherwise it states whether any fix action exists.
        issueBlock.Caption = errors.Count == 0 ? ""
            : hasFix ? BrhT("Design.BearingHousing.Panel.FixCaption") : BrhT("Design.BearingHousing.Panel.FixNone");
        issueBlock.Notices = notices;
        // The existing action list is kept when TryKeep accepts the new actions; otherwise it is
        // replaced.
        if (!DeskPlateAction.TryKeep(issueBlock.Actions, actions)) issueBlock.Actions = actions;
        vm.SetBlock("issues", issueBlock);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; it does nothing without an edit session and
    /// a panel.
    /// </summary>
    private Task ApplyBearingHousingFixAsync(TorviNia.Geometry.Templates.BearingHousing.BearingHousingFix fix)
    {
        if (_brhEdit is null || _brhPanel is null) return Task.CompletedTask;
        // The label text is resolved before the note is stored, and the note closure reuses that
        // string whenever the host reads it.
        var label = BearingHousingArgumentText(fix.Label);
        _brhNote = () => BrhF("Design.BearingHousing.Host.FixAdopted", label);
        // The fix's parameter set goes through the shared set path, tagged as a correction.
        ApplyBearingHousingSet(fix.Set, "correction");
        return Task.CompletedTask;
    }
}
