/*
 * Finishes an emboss tool edit session. It re-prepares the preview candidate after 2D edits,
 * commits a regenerated part set to the active document, reverts or reloads the session from a
 * committed instance, finishes or duplicates the tool, points the panel at errors, and applies
 * "set:" corrections. ApplyEmbossTool needs both _emtCandidate and _emtTicket, which a reload
 * clears. The async methods capture _emtEdit or _emtResult first and compare references again
 * after each await, so a session replaced in the meantime is left alone. A finish runs in this
 * order: drain the step queue, pass the lifecycle gate, rebuild if stale, confirm migration,
 * apply, persist the show slots, then close.
 */
using System.Globalization;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.EmbossTool;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Prepared candidate document that ApplyEmbossTool commits; replaced on re-anchor and set to
    /// null by a reload.
    /// </summary>
    private CadDocument? _emtCandidate;
    /// <summary>
    /// Build ticket whose EditIdentity becomes the commit identity unless a switch or migration
    /// forces a new Guid; set to null by a reload.
    /// </summary>
    private TemplateBuildTicket? _emtTicket;
    private bool _emtLastStepStructural;
    private string? _emtBlocked;

    //2D 编辑后按当前再生结果重新准备候选文档并刷新预览。
    private async Task ReanchorEmbossToolPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // The result is captured before the await so that a newer result arriving during
        // preparation can be detected by reference below.
        var previous = _emtResult;
        if (previous is null || _emtCandidate is null || !edit.CanUseCurrentResult)
            return; //首次 2D 之前还没有任何再生结果可以重锚
        try
        {
            var (baseDoc, prepared) = await PrepareEmbossToolCandidateAsync(previous, CancellationToken.None);
            // All four checks must hold: same edit session, still unapplied, the base document is
            // still the session document, and the result is unchanged.
            if (!ReferenceEquals(edit, _emtEdit) || edit.IsApplied || !ReferenceEquals(baseDoc, _session.Document) || !ReferenceEquals(previous, _emtResult))
                return; //等待期间会话或结果已变,这里自己出局
            _emtCandidate = prepared;
            _session.ShowPartSetPreview(previous, prepared);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // The failure goes to the panel only if this edit is still the active one, so a stale
            // preparation cannot overwrite another session's status.
            if (ReferenceEquals(edit, _emtEdit))
                _emtPanel?.SetFailureStatus(ex, true);
        }
    }

    //先过生命周期门卫;期间会话被替换或结果过期就不应用。
    private async Task ApplyEmbossToolAfterLifecycleAsync()
    {
        var edit = _emtEdit;
        // The gate awaits, so the captured edit is compared again afterwards and must still have a
        // usable current result before applying.
        if (edit is null || !await PassEmbossToolLifecycleGateAsync(EmtT("Design.EmbossTool.Target.Apply")) ||
            !ReferenceEquals(edit, _emtEdit) || !edit.CanUseCurrentResult)
            return;
        ApplyEmbossTool();
    }

    private void ApplyEmbossTool()
    {
        // Without a prepared candidate, a ticket and an edit session, applying is a silent no-op.
        if (_emtCandidate is null || _emtTicket is null || _emtEdit is null) return;
        var result = _emtEdit.RequireCurrentResult(false);
        // A null previous keeps the ticket's edit identity and makes CommitEmbossTool set the
        // members note to null.
        CommitEmbossTool(result, _emtCandidate, _emtTicket, null);
        _emtPanel!.IsApplied = true;
        _emtEdit.EndEdit();
        // Selection moves to the item of the first output role of the committed result.
        SelectDesignItems([result.Outputs[0].ItemId]);
        UpdateEmbossToolEligibility();
        RefreshEmbossToolPanel();
        RefreshViewportDimensions();
    }

    //提交到活动文档。previous 为 null(手动应用)时沿用票据的编辑身份;
    //切换槽位取值变了、生成器版本变了或 id.log 变了时换一个新身份。
    private void CommitEmbossTool(CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket, CadPartSetTemplateInstance? previous)
    {
        // _emtCommitting is raised only for the commit; the finally block lowers it and records
        // the observed document even if CommitPartSet throws.
        _emtCommitting = true;
        try
        {
            // For example, if any one switch slot differs between the previous and new parameters,
            // switched is true and the commit gets a fresh Guid instead of the ticket identity.
            var switched = previous is { } prev && EmbossToolSwitchFields.Any(k => !Equals(prev.Parameters.GetValueOrDefault(k), result.Parameters.GetValueOrDefault(k)));
            var migrated = previous is not null && (previous.GeneratorVersion != result.GeneratorVersion ||
                !Equals(previous.Parameters.GetValueOrDefault("id.log"), result.Parameters.GetValueOrDefault("id.log")));
            // The callback lets the session ask at commit time whether this edit's result is still
            // current.
            _session.CommitPartSet(result, document, switched || migrated ? Guid.NewGuid() : ticket.EditIdentity, () => _emtEdit?.CanUseCurrentResult == true);
            _emtEdit!.ConfirmCommitted(result);
            _emtResultVersion = result.ResultVersion;
            _emtMembersNote = previous is null ? null : EmbossToolMembersNote(previous, result);
        }
        finally
        {
            _emtObservedDocument = _session.Document;
            _emtCommitting = false;
        }
        RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// Builds a deferred note comparing output roles before and after; the returned delegates call
    /// EmtF/EmtT only when invoked, so the text is produced at display time.
    /// </summary>
    internal static Func<string> EmbossToolMembersNote(CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        var parts = new List<Func<string>>();
        foreach (var role in after.Outputs)
        {
            var previous = before.Output(role.Role);
            var name = EmbossToolRoleName(role.Role);
            // A missing revision counts as 1, both here and for the previous output below.
            var revision = role.Revision ?? 1;
            if (previous is null) { parts.Add(() => EmtF("Design.EmbossTool.Host.Member.Added", name, revision)); continue; }
            // Geometry fingerprints are compared when both sides have one; otherwise mesh
            // fingerprints decide. For example, equal fingerprints with the revision going from 2
            // to 3 yield an identity-only clause.
            var geometryChanged = (previous.GeometryFingerprint is not null && role.GeometryFingerprint is not null)
                ? role.GeometryFingerprint != previous.GeometryFingerprint
                : previous.MeshFingerprint != role.MeshFingerprint;
            if (geometryChanged) parts.Add(() => EmtF("Design.EmbossTool.Host.Member.Changed", name, revision));
            else if (revision > (previous.Revision ?? 1)) parts.Add(() => EmtF("Design.EmbossTool.Host.Member.IdentityOnly", name, revision));
        }
        // Roles present before but absent after are reported as retired, after all added or
        // changed roles.
        foreach (var role in before.Outputs.Where(o => after.Output(o.Role) is null))
        {
            var name = EmbossToolRoleName(role.Role);
            parts.Add(() => EmtF("Design.EmbossTool.Host.Member.Retired", name));
        }
        var version = after.ResultVersion;
        // With no clauses the note reports the result version as unchanged; otherwise clauses are
        // joined with the localized separator.
        return () => parts.Count == 0
            ? EmtF("Design.EmbossTool.Host.Member.Same", version)
            : string.Join(EmtT("Design.EmbossTool.Arg.ClauseSeparator"), parts.Select(p => p()));
    }

    private void DropEmbossToolPendingSteps()
    {
        _emtQueueGeneration++;
        _emtQueuedSteps.Clear();
        _emtStepQueue = null;
        _emtLastStepStructural = false;
        // Draft keys are copied before the dictionary is cleared, so the panel can still discard
        // each of those drafts.
        var drafts = _emtDeferredDrafts.Keys.ToArray();
        _emtDeferredDrafts.Clear();
        if (drafts.Length == 0 || _emtPanel is null) return;
        // _emtUpdating stays raised only while the panel discards drafts and is lowered in finally
        // even if a discard throws.
        _emtUpdating = true;
        try { foreach (var field in drafts) _emtPanel.DiscardDraft(field); }
        finally { _emtUpdating = false; }
    }

    public void RevertEmbossToolToCommitted()
    {
        // Reverting needs a committed instance and a panel; otherwise nothing changes.
        if (_emtEdit?.Committed is not { } committed || _emtPanel is null) return;
        DropEmbossToolPendingSteps(); //先丢弃排队的再生步骤与延期草稿
        EndEmbossTool2DSession();
        ReloadEmbossToolFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
        RefreshEmbossToolSavedState();
    }

    private void DiscardEmbossToolDraft()
    {
        if (_emtEdit?.Committed is not null) { RevertEmbossToolToCommitted(); return; }
        CloseEmbossTool(); //会话里从未提交过:直接关闭
    }

    //按给定实例重载编辑会话;keepShow 时保留当前的显示槽位。
    private void ReloadEmbossToolFrom(CadPartSetTemplateInstance instance, string statusResourceKey, bool keepShow = false)
    {
        if (_emtEdit is not { } edit || _emtPanel is not { } panel) return;
        // Any pending delay is cancelled and the edit invalidated before values are replaced.
        _emtDelay?.Cancel();
        edit.Invalidate();
        InvalidateEmbossToolImport();
        LoadEmbossToolResources(instance, true);
        // With keepShow, show-slot keys are left out of the values applied, so the panel keeps its
        // current show settings; otherwise every parameter of the instance is applied.
        IReadOnlyDictionary<string, TemplateParameterValue> values = keepShow
            ? instance.Parameters
                .Where(p => !EmbossToolTemplateDefinition.ShowKeys.Contains(p.Key))
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            : instance.Parameters;
        SetEmbossToolValues(values);
        _emtUpdating = true;
        try
        {
            // The keys are copied to an array first, so resolving drafts does not iterate the live
            // dictionary.
            foreach (var field in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(field);
                panel.DiscardDraft(field);
            }
        }
        finally { _emtUpdating = false; }
        // A build is begun for the instance's own input fingerprint and the instance accepted as
        // its result, then marked committed, so the session treats it as current without
        // regenerating.
        var ticket = edit.BeginBuild(instance.InputFingerprint).Item1;
        edit.TryAccept(ticket, instance, true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _emtResult = instance;
        _emtResultVersion = instance.ResultVersion;
        // Role-to-item map taken from the instance outputs, compared by ordinal role name.
        _emtItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        _emtCandidate = null;
        _emtTicket = null;
        _emtBlocked = null;
        _emtFailure = null;
        _emtDiagnostic = null;
        _emtAwait = null;
        // The prior-input snapshot is taken after SetEmbossToolValues, so it reflects the reloaded
        // values.
        _emtPriorInput = EmbossToolValues();
        NormalizeEmbossToolView();
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        EmtStatus(panel, statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdateEmbossToolEligibility();
        RefreshEmbossToolPanel();
        RefreshViewportDimensions();
    }

    private string? EmbossToolReadinessReason(Guid instanceId)
    {
        // Returns null when another instance is asked about or when nothing blocks output;
        // otherwise the first reason in order: import pending, 2D content pending, or cannot
        // output.
        if (_emtEdit is not { } edit || edit.InstanceId != instanceId) return null;
        if (IsEmbossToolImportPending)
            return EmtF("Design.EmbossTool.Host.ImportPendingReason", _emtName);
        if (EmbossTool2DHasContent)
            return EmtF("Design.EmbossTool.Host.Edit2DPendingReason", _emtName);
        if (!edit.CanOutput)
            return CadTexts.Format("Template.Host.NotReadyReason", _emtName);
        return null;
    }

    //已应用但当前草稿不能输出时,撤销/重做前先问用户:继续修正,或放弃草稿回到已提交态。
    private async Task<bool> ConfirmEmbossToolDraftBeforeHistoryAsync(bool undo)
    {
        var edit = _emtEdit;
        // Returns true, letting undo or redo proceed, unless the edit is applied, cannot output,
        // has a committed instance and a panel.
        if (edit is null || !edit.IsApplied || edit.CanOutput || edit.Committed is not { } committed || _emtPanel is null)
            return true;
        StopEmbossToolBuildForAsk(edit);
        var choice = await AskEmbossToolAsync(
            EmtT("Design.EmbossTool.PendingTitle"),
            CadTexts.Format(undo ? "Template.Host.HistoryBody.Undo" : "Template.Host.HistoryBody.Redo", _emtName, committed.ResultVersion),
            "continue",
            CadTexts["Template.Host.ContinueFix"],
            [(undo ? "discard-undo" : "discard-redo", CadTexts[undo ? "Template.Host.HistoryDiscard.Undo" : "Template.Host.HistoryDiscard.Redo"], "danger")],
            null,
            true,
            null);
        // Any answer other than the discard choice, or a session replaced while the dialog was
        // open, cancels the history step.
        if (choice is not ("discard-undo" or "discard-redo") || !ReferenceEquals(edit, _emtEdit))
            return false;
        RevertEmbossToolToCommitted();
        return true;
    }

    private async Task DuplicateEmbossToolAsync()
    {
        // Duplication needs an outputable edit with a committed source; output readiness is
        // checked again after the gate.
        if (_emtEdit is not { CanOutput: true } || _emtEdit.Committed is not { } source) return;
        if (!await PassEmbossToolLifecycleGateAsync(EmtT("Design.EmbossTool.Target.Copy")) || _emtEdit is not { CanOutput: true })
            return;
        try
        {
            // The copy is named with the session's next part-set name and then opened for editing
            // in place of the current session.
            var copy = await _session.CopyPartSetAsync(source.InstanceId, _session.NextPartSetName(EmtT("Design.EmbossTool.DefaultName")), default);
            await EditEmbossToolAsync(copy, default);
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(EmtF("Design.EmbossTool.Host.Copied", copy.SuiteName)), false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            _emtPanel?.SetFailureStatus(ex, false);
        }
    }

    private async Task FinishEmbossToolAsync()
    {
        if (_emtEdit is not { } edit || _emtPanel is not { } vm) return;
        //等排队中的再生步骤跑完;期间会话或面板被换掉就出局
        while (_emtStepQueue is { IsCompleted: false } queue)
        {
            await queue;
            if (!ReferenceEquals(edit, _emtEdit) || !ReferenceEquals(vm, _emtPanel)) return;
        }
        var target = EmtT(edit.IsApplied ? "Design.EmbossTool.Target.Finish" : "Template.Settings.ApplyEnd");
        if (!await PassEmbossToolLifecycleGateAsync(target) || !ReferenceEquals(edit, _emtEdit) || !ReferenceEquals(vm, _emtPanel))
            return;
        // Outstanding draft errors block finishing; the panel is pointed at the first one instead.
        if (edit.DraftErrors.Count != 0)
        {
            EmbossToolLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // Each finish takes a new request number, so a later finish call makes this one stop after
        // its rebuild.
        var request = ++_emtFinishRequest;
        var revision = edit.Revision;
        vm.RequestErrorLocation();
        try
        {
            // Error location is requested only around this rebuild and cancelled in finally even
            // if the rebuild throws.
            if (!edit.CanUseCurrentResult)
                await RebuildEmbossToolAsync(null, null);
        }
        finally
        {
            vm.CancelErrorLocation();
        }
        // Finishing stops if another finish started, the session changed, or the edit revision
        // moved during the rebuild.
        if (request != _emtFinishRequest || !ReferenceEquals(edit, _emtEdit) || edit.Revision != revision) return;
        if (!edit.CanUseCurrentResult) return;
        if (EmbossTool2DHasContent)
        {
            vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Host.Edit2DChangedDuringFinish"));
            return;
        }
        // When the applied edit's candidate is the one awaiting confirmation, the user must
        // confirm the migration before finishing.
        if (edit.IsApplied && _emtAwait is { } pending && ReferenceEquals(edit.Candidate, pending.Item1))
        {
            if (!await ConfirmEmbossToolMigrationAsync("edit", pending.Item4) || !ReferenceEquals(edit, _emtEdit) || !edit.CanOutput)
                return;
        }
        if (!edit.IsApplied)
            ApplyEmbossTool();
        if (!edit.CanOutput) return;
        if (!await PersistEmbossToolShowAsync(edit) || !ReferenceEquals(edit, _emtEdit)) return;
        // The note and the migration flag are read before CloseEmbossTool, and one of them chooses
        // the status shown after closing, with migration taking precedence.
        var note = _emtMembersNote;
        var needsMigration = edit.Committed is { } committed && EmbossToolNeedsMigration(EmbossToolIdentityOf(committed));
        CloseEmbossTool();
        if (needsMigration)
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(EmtT("Design.EmbossTool.Identity.UnchangedPending")), false);
        else if (note is not null)
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(note()), false);
    }

    private void EmbossToolLocate(string field)
    {
        // Errors may be reported on derived field keys; locating works on the base field shown in
        // the panel.
        field = EmbossToolTemplateDefinition.BaseOf(field);
        if (_emtPanel is not { } panel || !panel.Fields.ContainsKey(field)) return;
        panel.RefreshResolution();
        panel.LocateError(field);
        RefreshEmbossToolPanel();
    }

    private async Task CorrectEmbossToolLocateAsync(string field)
    {
        if (!await PassEmbossTool2DGateAsync(EmtT("Design.EmbossTool.Target.Locate"))) return;
        EmbossToolLocate(field);
    }

    private async Task CorrectEmbossToolIssueAsync(EmbossToolIssue issue)
    {
        if (!await PassEmbossTool2DGateAsync(EmtT("Design.EmbossTool.Target.Locate"))) return;
        LocateEmbossToolIssue(issue);
    }

    internal void LocateEmbossToolIssue(EmbossToolIssue issue)
    {
        if (_emtPanel is not { } panel) return;
        var (group, section) = issue.Place;
        var field = issue.Field;
        // An empty field, a field missing from the panel, or a hidden field falls back to
        // revealing the issue's group and section.
        if (string.IsNullOrEmpty(field) ||
            !panel.Fields.ContainsKey(EmbossToolTemplateDefinition.BaseOf(field)) ||
            !panel.Fields[EmbossToolTemplateDefinition.BaseOf(field)].IsVisible)
        {
            //没有可见的字段时退回到展开所在的分组
            RefreshEmbossToolPanel();
            RevealEmbossToolGroup(group, section);
            return;
        }
        EmbossToolLocate(field);
    }

    private void CorrectEmbossTool(string action)
    {
        if (action is null || _emtPanel is not { } panel || _emtEdit is not { } edit) return;
        try
        {
            var clickBefore = EmbossToolValues();
            var corrected = EmbossToolCorrect(clickBefore, action);
            // Only keys whose value differs from the pre-click snapshot count as changed.
            var changed = corrected.Keys.Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
            _emtUpdating = true;
            try
            {
                // Draft errors are resolved once per distinct base field touched by the correction
                // before the new values are set.
                foreach (var field in changed.Select(EmbossToolTemplateDefinition.BaseOf).Where(edit.DraftErrors.ContainsKey).Distinct())
                {
                    edit.ResolveDraft(field);
                    panel.DiscardDraft(field);
                }
            }
            finally { _emtUpdating = false; }
            SetEmbossToolValues(corrected);
            // The pre-click snapshot is passed so the correction is treated as one step relative
            // to those values.
            EmbossToolStepChanged("correction", clickBefore);
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            panel.SetFailureStatus(ex, false);
        }
    }

    //修正动作格式:"set:" 后接以 ';' 分隔的 key=value;值按槽位原有类型解析,可选槽位同时打开其开关。
    internal static Dictionary<string, TemplateParameterValue> EmbossToolCorrect(IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        // For example, "set:a=1.5;b=x%20y" with a numeric and b textual yields a = 1.5 and b = "x
        // y"; any other prefix throws.
        if (!action.StartsWith("set:", StringComparison.Ordinal))
            throw new NotSupportedException("未知的修正动作。");
        var result = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        // Text after the four-character prefix is split on ';' with empty segments skipped.
        foreach (var assignment in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at the first '=' only lets a value itself contain '='.
            var pair = assignment.Split('=', 2);
            // Unknown keys or segments without '=' throw FormatException; keys must already exist
            // in the values.
            if (pair.Length != 2 || !result.TryGetValue(pair[0], out var current))
                throw new FormatException("修正动作格式无效。");
            // The new value takes the type of the current one and is parsed with invariant
            // culture; a boolean is true only for the exact text "true".
            result[pair[0]] = current switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(pair[1]),
                TemplateBooleanValue => new TemplateBooleanValue(pair[1] == "true"),
                TemplateTextValue => new TemplateTextValue(Uri.UnescapeDataString(pair[1])),
                _ => throw new FormatException("修正动作参数类型无效。")
            };
            // Setting an optional slot also turns its enabling switch on.
            if (EmbossToolTemplateDefinition.IsOptional(pair[0]))
                result[EmbossToolTemplateDefinition.SetId(pair[0])] = new TemplateBooleanValue(true);
        }
        return result;
    }
}
