/*
 * Manages the soap-dish template edit session inside the CAD editor view model: it commits built
 * results into the document, rebuilds the panel from a committed record, drops queued rebuild
 * steps, finishes or duplicates the part set, applies "set:" correction actions and tears the
 * session down. The methods share the _sdh fields, chiefly the edit object _sdhEdit, the panel
 * _sdhPanel, the candidate and ticket of the latest build, and the step-queue fields. Panel draft
 * discards run with _sdhUpdating raised and cleared in finally, and commits run with
 * _sdhCommitting raised. Async paths recheck that _sdhEdit and _sdhPanel are unchanged after each
 * await before acting.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Telrabex.SharpEngine.Common;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using AvaloniaEdit;
using AvaloniaEdit.Document;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Commits the pending candidate, marks the panel applied, ends the edit and selects the focus
    /// output. No previous instance is passed to CommitSoapDish, so the edit identity is kept and
    /// the members note becomes null.
    /// </summary>
    private void ApplySoapDish()
    {
        // Returns without effect until a build has produced a candidate and ticket.
        if (_sdhCandidate is null || _sdhTicket is null || _sdhEdit is null) return;
        var result = _sdhEdit.RequireCurrentResult(false);
        CommitSoapDish(result, _sdhCandidate, _sdhTicket);
        _sdhPanel.IsApplied = true;
        _sdhEdit.EndEdit();
        // Falls back to the first output when no output carries the current focus role.
        SelectDesignItems([(result.Outputs.FirstOrDefault(o => o.Role == _sdhFocusRole) ?? result.Outputs[0]).ItemId]);
        UpdateSoapDishEligibility();
        RefreshSoapDishPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// _sdhCommitting is raised only for the commit itself; if the commit throws, the finally still
    /// records the session document, and the item-card refresh after it is skipped.
    /// </summary>
    private void CommitSoapDish(
        CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket, CadPartSetTemplateInstance previous = null)
    {
        // 输出角色组合变了就换新的编辑标识，否则沿用本次编辑的标识。
        _sdhCommitting = true;
        try
        {
            // Roles are sorted ordinally before comparing, so order alone never counts as a
            // change: previous {drain, dish} and result {dish, drain} keep ticket.EditIdentity,
            // while {dish} against {dish, lid} gets a new Guid. A null previous always counts as
            // unchanged.
            var roleIdentityChanged = previous is not null
                && !previous.Outputs.Select(o => o.Role).Order(StringComparer.Ordinal)
                    .SequenceEqual(result.Outputs.Select(o => o.Role).Order(StringComparer.Ordinal), StringComparer.Ordinal);
            // The callback reads _sdhEdit when the session invokes it, not when this call is made.
            _session.CommitPartSet(result, document, roleIdentityChanged ? Guid.NewGuid() : ticket.EditIdentity,
                () => _sdhEdit?.CanUseCurrentResult == true);
            _sdhEdit.ConfirmCommitted(result);
            _sdhResultVersion = result.ResultVersion;
            // The note only exists when a previous instance was supplied.
            _sdhMembersNote = previous is null ? null : SoapDishMembersNote(previous, result);
        }
        finally
        {
            _sdhObservedDocument = _session.Document;
            _sdhCommitting = false;
        }
        RefreshDeskPlateItemCard();
    }

    /// <summary>把重建前后的差异逐个输出记成一条提示。</summary>
    internal static Func<string> SoapDishMembersNote(
        CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        // Stores text factories instead of strings, so localized texts are resolved each time the
        // returned note is invoked.
        var parts = new List<Func<string>>();
        foreach (var now in after.Outputs)
        {
            var prior = before.Outputs.FirstOrDefault(o => o.Role == now.Role);
            var role = now.Role;
            // An output with no revision is reported as revision 1.
            var nextRevision = now.Revision ?? 1;
            // Despite the name, this is true when a prior output with the same role exists and its
            // fingerprints match: geometry fingerprints when both sides have one, mesh
            // fingerprints otherwise. True selects the Same key.
            var changed = prior is not null
                ? prior.GeometryFingerprint is { } p && now.GeometryFingerprint is { } n
                    ? p == n
                    : prior.MeshFingerprint == now.MeshFingerprint
                : false;
            var key = prior is null ? "SoapDish.Host.Member.New"
                : changed ? "SoapDish.Host.Member.Same" : "SoapDish.Host.Member.Changed";
            // role and nextRevision are per-iteration locals, so each factory keeps its own
            // output's values.
            parts.Add(() => UiTexts.Format(key, SoapDishRoleName(role), nextRevision));
        }
        // Roles present before but absent after are reported as retired. Example: before {a, b},
        // after {b, c} gives c New, b Same or Changed, then a Retired, in that order.
        foreach (var prior in before.Outputs.Where(o => after.Outputs.All(n => n.Role != o.Role)))
        {
            var role = prior.Role;
            parts.Add(() => UiTexts.Format("SoapDish.Host.Member.Retired", SoapDishRoleName(role)));
        }

        // The separator is also looked up when the note is invoked.
        return () => string.Join(UiTexts["SoapDish.Host.MemberSeparator"], parts.Select(p => p()));
    }

    private void DropSoapDishPendingSteps()
    {
        // 丢弃草案必须切断重试和排队步骤；否则记录回退后仍会被旧队列重建。
        _sdhQueueGeneration++;
        // Empties the queued steps and forgets the running queue task after the generation bump.
        _sdhQueuedSteps.Clear();
        _sdhStepQueue = null;
        _sdhLastStepStructural = false;

        // Keys are copied before the dictionary is cleared so their drafts can still be discarded
        // on the panel.
        var deferred = _sdhDeferredDrafts.Keys.ToArray();
        _sdhDeferredDrafts.Clear();
        // With no deferred drafts, or no panel, only the queue state above is reset.
        if (deferred.Length is 0 || _sdhPanel is not { } panel) return;

        _sdhUpdating = true;
        try
        {
            foreach (var field in deferred) panel.DiscardDraft(field);
        }
        finally
        {
            _sdhUpdating = false;
        }
    }

    /// <summary>只恢复编辑锚上的已提交参数和结果；历史的位置和选择保持不动。</summary>
    public void RevertSoapDishToCommitted()
    {
        // Needs a committed record on the edit and a live panel; otherwise nothing happens.
        if (_sdhEdit is not { Committed: { } original } || _sdhPanel is null) return;
        // Pending steps are dropped before reloading so no queued step rebuilds over the restored
        // values.
        DropSoapDishPendingSteps();
        ReloadSoapDishFrom(original, "Template.Host.DraftDiscarded");
    }

    private void DiscardSoapDishDraft()
    {
        // A session that was never committed has nothing to revert to, so discarding closes it.
        if (_sdhEdit?.Committed is not null) RevertSoapDishToCommitted();
        else CloseSoapDish();
    }

    /// <summary>
    /// 用给定的已提交记录重建编辑面板；没有编辑会话或面板时什么都不做。
    /// </summary>
    private void ReloadSoapDishFrom(
        CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_sdhEdit is not { } edit || _sdhPanel is not { } panel) return;
        // Cancels any pending delayed step before values are replaced.
        _sdhDelay?.Cancel();
        edit.Invalidate();
        SetSoapDishValues(instance.Parameters);
        // 已提交参数天然合法；这里只用于安全地丢弃隔离期留下的旧草案显示状态。
        _sdhUpdating = true;
        try
        {
            // Iterates a copy of the keys so the loop is unaffected if resolving changes the
            // collection.
            foreach (var field in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(field);
                panel.DiscardDraft(field);
            }
        }
        finally
        {
            _sdhUpdating = false;
        }

        // Re-seeds the edit with the committed instance: a build is opened for its input
        // fingerprint, the instance is accepted for that ticket, then confirmed committed.
        // TryAccept needs the ticket from BeginBuild, so this order is required.
        var ticket = edit.BeginBuild(instance.InputFingerprint).Ticket;
        edit.TryAccept(ticket, instance, true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _sdhResult = instance;
        _sdhResultVersion = instance.ResultVersion;
        // Rebuilds the role-to-item map with ordinal keys from the reloaded outputs.
        _sdhItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        // If the focus role is not among the reloaded outputs, focus moves to the first output and
        // bindings are notified.
        if (!_sdhItemIds.ContainsKey(_sdhFocusRole))
        {
            _sdhFocusRole = instance.Outputs[0].Role;
            OnPropertyChanged(nameof(SoapDishFocusRole));
        }
        _sdhCandidate = null;
        _sdhTicket = null;
        _sdhBlocked = null;
        _sdhFailure = null;
        _sdhDiagnostic = null;
        // The reloaded values become the baseline for later step comparisons.
        _sdhPriorInput = SoapDishValues();
        NormalizeSoapDishView(instance);
        FillSoapDishStyleChoices(panel);
        RefreshSoapDishTabLabels(panel);
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdateSoapDishEligibility();
        RefreshSoapDishPanel();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    private string SoapDishReadinessReason(Guid instanceId)
    {
        // Gives a reason only while the open edit belongs to that instance and cannot output; any
        // other case returns null.
        if (_sdhEdit is not { } edit || edit.InstanceId != instanceId || edit.CanOutput) return null;
        return CadTexts.Format("Template.Host.NotReadyReason", _sdhName);
    }

    private async Task<bool> ConfirmSoapDishDraftBeforeHistoryAsync(bool undo)
    {
        // Returns true, letting history proceed, unless an applied edit exists that cannot output
        // and has a committed record.
        if (_sdhEdit is not { IsApplied: true, CanOutput: false } edit
            || edit.Committed is not { } committed || _sdhPanel is null) return true;
        var branch = await AskTemplateHistoryDraftAsync(
            "Template.Host.PendingTitle.SoapDish", _sdhName, committed.ResultVersion, undo);
        // Only the two discard branches proceed; a different answer, or an edit replaced while the
        // dialog was open, cancels the history step.
        if (branch is not ("discard-undo" or "discard-redo") || edit != _sdhEdit) return false;
        RevertSoapDishToCommitted();
        return true;
    }

    private async Task DuplicateSoapDishAsync()
    {
        // Duplicating needs an outputtable edit with a committed record.
        if (_sdhEdit is not { CanOutput: true } || _sdhEdit.Committed is not { } result) return;
        try
        {

            var copy = await _session.CopyPartSetAsync(
                result.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.SoapDish"]));
            // The copy is opened for editing at the same focus role, replacing the current
            // session.
            await EditSoapDishAsync(copy, _sdhFocusRole);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("SoapDish.Host.Copied", copy.SuiteName));
        }
        catch (Exception exception) when
            (exception is InvalidOperationException or InvalidDataException)
        {
            // Only these two exception types are shown as a panel failure; others propagate.
            _sdhPanel?.SetFailureStatus(exception);
        }
    }

    /// <summary>
    /// 完成操作：只在已输出的已提交结果上关闭编辑。
    /// 未输出的草案无法作为零件存储，因此保持打开，让用户用重试、纠正或表单字段解决它。
    /// </summary>
    private async Task FinishSoapDishAsync()
    {
        // Both the edit and panel are captured so a session switch during the awaits can be
        // detected.
        if (_sdhEdit is not { } edit || _sdhPanel is not { } panel) return;
        // 先等当前变更之后的隔离结果趋稳；过期结果继续等待后续队列步骤。
        while (_sdhStepQueue is { IsCompleted: false } queue)
        {
            await queue;
            // Stops if the session was replaced or closed while waiting.
            if (edit != _sdhEdit || panel != _sdhPanel) return;
        }

        // Draft errors block finishing; the first one is located for the user instead.
        if (edit.DraftErrors.Count > 0)
        {
            SoapDishLocate(edit.DraftErrors.Keys.First());
            return;
        }

        // The request counter and revision are captured so the finish is dropped if another
        // finish, a close (which bumps _sdhFinishRequest) or a new edit revision happens during
        // the rebuild.
        var request = ++_sdhFinishRequest;
        var revision = edit.Revision;
        // Error location is requested only around the rebuild and cancelled in finally even if it
        // throws.
        panel.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult) await RebuildSoapDishAsync();
        }
        finally
        {
            panel.CancelErrorLocation();
        }
        if (request != _sdhFinishRequest || edit != _sdhEdit || edit.Revision != revision) return;
        // A rebuild that still gives no usable result leaves the editor open.
        if (!edit.CanUseCurrentResult) return;

        // Apply happens before close when the result has not been applied yet.
        if (!edit.IsApplied) ApplySoapDish();
        if (edit.CanOutput)
        {
            // The note is read before closing because CloseSoapDish clears _sdhMembersNote.
            var note = _sdhMembersNote;
            CloseSoapDish();
            if (note is not null) SetCadDisplayStatus(DesktopDisplayMessage.Raw(note()));
        }
    }

    /// <summary>把生成错误定位到解释它的原始表单字段。</summary>
    private void SoapDishLocate(string field)
    {
        // Maps a derived field name to its base form field before lookup.
        field = SoapDishTemplateDefinition.BaseOf(field);
        // Fields the panel does not show are ignored.
        if (_sdhPanel is not { } panel || !panel.Fields.ContainsKey(field)) return;
        panel.RefreshResolution();
        panel.LocateError(field);
        RefreshSoapDishPanel();
    }

    /// <summary>
    /// 落实一次补救按钮点击：选出的值连带打开它控制的勾选框。
    /// ``set:`` 指令可一次带几条，每条形如 <c>key=数字</c>。
    /// </summary>
    private void CorrectSoapDish(string action)
    {
        if (action is null || _sdhPanel is not { } panel || _sdhEdit is not { } edit) return;
        try
        {
            // Snapshot used both to find changed keys and as the step's prior input.
            var clickBefore = SoapDishValues();
            var corrected = SoapDishCorrect(clickBefore, action);
            // Values are compared with Equals, with a missing key counting as null, so only keys
            // the action actually altered are listed.
            var changedKeys = corrected.Keys
                .Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
            // 只丢弃真正被改掉、且带草案错误的键：没变的键保留用户想要的那个数。
            _sdhUpdating = true;
            try
            {
                foreach (var field in changedKeys.Select(SoapDishTemplateDefinition.BaseOf).Distinct()
                             .Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(field);
                    panel.DiscardDraft(field);
                }
            }
            finally
            {
                _sdhUpdating = false;
            }

            // Values are written first, then the step is reported with the pre-click snapshot.
            SetSoapDishValues(corrected);
            SoapDishStepChanged("correction", clickBefore);
        }
        catch (Exception exception) when
            (exception is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            // Failures of the listed kinds are reported on the panel rather than thrown.
            panel.SetFailureStatus(exception);
        }
    }

    /// <summary>按补救动作改写一组模板参数（<c>set:key=数字;key=数字</c>）。拿不出来的键拒绝。</summary>
    internal static Dictionary<string, TemplateParameterValue> SoapDishCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        // Only the "set:" prefix is understood, matched ordinally.
        if (!action.StartsWith("set:", StringComparison.Ordinal))
            throw new NotSupportedException("未知的修正动作。");
        // Works on an ordinal copy; the input dictionary is not changed.
        var next = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        // Text after "set:" is split on ';' with empty segments skipped, so
        // "set:depth=12.5;;slots=3" yields two assignments.
        foreach (var pair in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the first '=' only, so the value may itself contain '='.
            var part = pair.Split('=', 2);
            // 类型跟着该键现有的值走：原本是整数的键不会被写成浮点数。
            if (part.Length != 2 || !next.TryGetValue(part[0], out var current))
                throw new FormatException("修正动作格式无效。");
            // Example: with depth holding a number and slots an integer, "set:depth=12.5;slots=3"
            // writes 12.5 and 3, parsed in invariant culture. A boolean is true only for exactly
            // "true", and an unknown key throws FormatException.
            next[part[0]] = current switch
            {
                TemplateNumberValue => new TemplateNumberValue(
                    double.Parse(part[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(
                    int.Parse(part[1], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(part[1]),
                TemplateBooleanValue => new TemplateBooleanValue(part[1] == "true"),
                _ => throw new FormatException("修正动作参数类型无效。"),
            };
            // 打开一个可选项时连带打开它的勾选框，否则"修正"什么都不会发生。
            if (SoapDishTemplateDefinition.OptionalKeys.Contains(part[0]))
                next[SoapDishTemplateDefinition.SetId(part[0])] = new TemplateBooleanValue(true);
        }
        // The returned dictionary still holds every key of the input.
        return next;
    }

    private void CloseSoapDish()
    {
        // Forgets the automatic name recorded for this instance before the edit is disposed.
        if (_sdhEdit is not null) _session.ForgetAutomaticTemplateName(_sdhEdit.InstanceId);
        // Bumping the counter makes any finish still awaiting a rebuild return without acting.
        _sdhFinishRequest++;
        _sdhFailure = null;
        _sdhQueuedSteps.Clear();
        _sdhStepQueue = null;
        _sdhDeferredDrafts.Clear();
        _sdhLastStepStructural = false;
        _sdhDelay?.Cancel();
        // The delay source is cancelled before disposal so pending waits end.
        _sdhDelay?.Dispose();
        _sdhDelay = null;
        _sdhEvalCancel?.Cancel();
        _sdhEvalCancel = null;
        _sdhEvalKey = null;
        _sdhFixCancel?.Cancel();
        _sdhFixCancel = null;
        // 关闭编辑会话时取消确认对话和待处理的确认链。
        _sdhConfirmSerial++;
        _sdhConfirming = false;
        // The dialog is cancelled only while a confirmation task is still running.
        if (_sdhConfirmTask is { IsCompleted: false }) DeskPlateDialog.Cancel();
        _sdhConfirmTask = null;
        _sdhEdit?.Dispose();
        _sdhEdit = null;
        if (_sdhPanel is { } panel)
        {
            // Handlers are detached before disposal so the disposed panel no longer calls back
            // into this view model.
            panel.FieldChanged -= SoapDishFieldChanged;
            panel.DraftChanged -= SoapDishDraftChanged;
            panel.EditEnded -= SoapDishEditEnded;
            panel.PropertyChanged -= SoapDishPanelPropertyChanged;
            panel.Dispose();
        }
        // TemplateSettings is cleared only when it still points at this panel, leaving any other
        // template's settings alone.
        if (ReferenceEquals(TemplateSettings, _sdhPanel)) TemplateSettings = null;
        _sdhPanel = null;
        _sdhCandidate = null;
        _sdhTicket = null;
        _sdhResult = null;
        _sdhPriorInput = null;
        _sdhMembersNote = null;
        _sdhLastModel = null;
        _sdhFixes = null;
        _sdhDiagnostic = null;
        ResetSoapDishView();
        // Clears the session-wide eligibility and proposal tied to this edit.
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsSoapDishOpen));
        OnPropertyChanged(nameof(SoapDishFocusRole));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    private void UpdateSoapDishEligibility()
    {
        // While an edit exists that cannot output, the nameplate epoch is replaced, cancelling
        // whatever was tied to the old token.
        if (_sdhEdit is { CanOutput: false })
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                // An open output preview counts as stale unless it has item ids that
                // EnsureSelectedTemplateDraftAllowed accepts without InvalidOperationException; an
                // empty or null list is stale.
                var stale = true;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        stale = false;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                if (stale)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_sdhPanel is { } panel)
        {
            if (_sdhEdit is { } edit)
            {
                panel.CanApply = edit.CanUseCurrentResult;
                panel.CanDuplicate = edit.CanOutput;
                var canFinishNow = panel.CanFinishAfterBuild(edit);
                // Finish is offered when the current result can be applied now or the panel
                // reports it can finish once a build completes.
                panel.CanFinish = panel.CanApply || canFinishNow;
                // The label depends on whether the result has already been applied.
                panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
                panel.RefreshDisplayStatus();
            }
        }
        // Output, save and pending-change bindings are notified even when no panel is open.
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsSoapDishOpen));
    }

    /// <summary>焦点输出未生成时，摘要给出的文字；其余情况返回 null。不另开专用卡，复用零件卡片的说明动作。</summary>
    private TemplateOutputBlock SoapDishOutputBlock(Guid itemId)
    {
        if (_sdhEdit is not { CanOutput: false } edit || _sdhPanel is null) return null;
        // The saved instance is looked up in the session's part sets by this edit's instance id.
        var section = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId);
        var saved = section?.Instance;
        // 只归这个草案拥有的零件；磁盘版留在树上。草案尚无磁盘版且有条目在等待建立的瞬间例外：那一刻树上
        // 没有条目，不能判定为"不是我的"。
        if (!(saved is not null && saved.Outputs.Any(o => o.ItemId == itemId))
            && !_sdhItemIds.ContainsValue(itemId))
            return null;

        // Falls back to the template name when the item is not in the session's item list.
        var name = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _sdhName;
        string label;
        var hasCause = false;
        var draftCauses = edit.DraftErrors.ToArray();
        // Causes are checked in priority order: no committed or saved version, then the first
        // draft error, then a recorded failure of an invalid edit, then building or not-generated
        // text.
        if (edit.Committed is null || saved is null)
        {
            label = CadTexts["SoapDish.Host.OutputNoSaved"];
        }
        else if (draftCauses.Length > 0)
        {
            label = draftCauses[0].Value;
            hasCause = true;
        }
        else if (edit.State == TemplateEditState.Invalid && _sdhFailure is { } failure)
        {
            var cause = failure.Cause();
            label = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
                CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(_sdhPanel, failure.Field), TemplateTrimSentence(cause)));
            // A failure counts as having a cause only when it names a field.
            hasCause = failure.Field is not null;
        }
        else
        {
            label = CadTexts[edit.State == TemplateEditState.Building
                ? "Template.Host.OutputBlock.Building"
                : "Template.Host.OutputBlock.NotGenerated"];
        }

        // The same label is passed for both text arguments.
        return TemplateOutputBlockFor(itemId, name, "SoapDish", edit.Committed?.ResultVersion, label, label, hasCause);
    }
}
