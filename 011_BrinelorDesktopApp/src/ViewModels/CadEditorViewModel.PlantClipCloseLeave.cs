/*
 * Ends, checks and reconciles a plant-clip template edit session inside the CAD editor view model,
 * and supplies the quick parameter resolution and background model evaluation its settings card
 * uses. ClosePlantClip is the common exit: the document-sync, selection-change and leave paths all
 * end in it when the session must go, and it clears the shared _pcl* fields, cancels pending
 * timers, evaluations, fixes and confirmations, and unsubscribes the panel.
 * UpdatePlantClipEligibility and PlantClipOutputBlock turn the session's pending state into output
 * guards, button states and a user-facing reason. PlantClipModelFor returns a cached model or the
 * last one while a keyed background evaluation runs, and _pclEvalKey lets late results be ignored.
 */
using System.Collections.ObjectModel;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PlantClip;
using PlantClipMembers = TorviNia.Core.Templates.PlantClipTemplateDefinition;
using System.Runtime.InteropServices;
using Avalonia.Input;
using SkiaSharp;
using Avalonia.Threading;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
	/// <summary>
	/// 收尾：取消所有在飞的计时、求值与确认，退订并释放设置卡，清掉会话状态与视觉状态，再刷新呈现。
	/// </summary>
	private void ClosePlantClip()
	{
		if (_pclEdit is { } edit)
		{
			_session.ForgetAutomaticTemplateName(edit.InstanceId);
		}
		// Incremented rather than reset, so any value captured from it before closing no longer
		// matches afterwards.
		_pclFinishRequest++;
		_pclFailure = null;
		_pclQueuedSteps.Clear();
		_pclStepQueue = null;
		_pclDeferredDrafts.Clear();
		_pclLastStepStructural = false;
		// 延时器也要撤掉：闭合后遗留的计时不能再推进队列。
		_pclDelay?.Cancel();
		// The delay is cancelled first and then disposed, and the field is nulled so a later close
		// does not touch it again.
		_pclDelay?.Dispose();
		_pclDelay = null;
		_pclEvalCancel?.Cancel();
		_pclEvalCancel = null;
		_pclEvalKey = null;
		_pclFixCancel?.Cancel();
		_pclFixCancel = null;
		// 序号早于取消：取消会让在飞的确认回到系统栏，若那时序号仍匹配它就会清掉被它拦着的确认框。
		_pclConfirmSerial++;
		_pclConfirming = false;
		// Only a dialog that is still open needs dismissing; a completed confirm task is just
		// dropped.
		if (_pclConfirmTask is { IsCompleted: false })
		{
			DeskPlateDialog.Cancel();
		}
		_pclConfirmTask = null;
		_pclEdit?.Dispose();
		_pclEdit = null;
		// 先退订再换 TemplateSettings。
		if (_pclPanel is { } off)
		{
			off.FieldChanged -= PlantClipFieldChanged;
			off.DraftChanged -= PlantClipDraftChanged;
			off.EditEnded -= PlantClipEditEnded;
			off.PropertyChanged -= PlantClipPanelPropertyChanged;
			off.Dispose();
		}
		// Cleared only when the shown settings are still this panel, so settings that replaced it
		// are not wiped.
		if (ReferenceEquals(TemplateSettings, _pclPanel))
		{
			TemplateSettings = null;
		}
		_pclPanel = null;
		_pclCandidate = null;
		_pclTicket = null;
		_pclResult = null;
		_pclPriorInput = null;
		_pclMembersNote = null;
		_pclLastModel = null;
		_pclFixes = null;
		_pclDiagnostic = null;
		_pclAwait = null;
		// 视觉状态必须随会话一同收走，否则候选效果会泄漏进常态视图。
		ResetPlantClipView();
		// 一并收走守备：留着的话，别的物件的输出也会按这次会话的口径判一遍。
		_session.TemplateOutputEligibility = null;
		_session.DiscardTemplateProposal();
		OnPropertyChanged(nameof(IsPlantClipOpen));
		OnPropertyChanged(nameof(CanUseDocumentOutput));
		OnPropertyChanged(nameof(CanUseManufacturingOutput));
		RefreshDeskPlateItemCard();
		RefreshViewportDimensions();
		// 阻塞可能刚解除，场景树也重画一次。
		RefreshObjectTree();
	}

	/// <summary>
	/// 会话有未落定的改动时作废已开的输出预览（仍被拦截才标为过期），再把应用、复制与完成的
	/// 可用状态同步到设置卡，并通知输出与保存相关属性。
	/// </summary>
	private void UpdatePlantClipEligibility()
	{
		// CanOutput being false, not null, means a session is open with unsettled changes; with no
		// session this whole block is skipped.
		if (_pclEdit?.CanOutput == false)
		{
			_nameplateOutputEpoch.Cancel();
			_nameplateOutputEpoch.Dispose();
			// Swapping in a fresh token cancels any output work tied to the old epoch.
			_nameplateOutputEpoch = new CancellationTokenSource();
			if (IsCadOutputPreviewOpen)
			{
				// The open preview stays confirmable only when its item ids exist and
				// EnsureSelectedTemplateDraftAllowed does not throw; an empty or null list, or an
				// InvalidOperationException, marks it stale.
				var erase = true;
				if (_cadOutputItemIds is { Length: > 0 })
				{
					try
					{
						EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
						erase = false;
					}
					catch (InvalidOperationException)
					{
						// 仍在拦截：预览标为过期，不能再确认。
					}
				}
				if (erase)
				{
					MarkCadOutputStale();
					CanConfirmCadOutputPreview = false;
				}
			}
		}
		if (_pclPanel is { } panel && _pclEdit is { } session)
		{
			panel.CanApply = session.CanUseCurrentResult;
			panel.CanDuplicate = session.CanOutput;
			// Finish is enabled when the result can be applied now or the panel can finish after a
			// build; the non-short-circuit | evaluates both sides.
			panel.CanFinish = panel.CanApply | panel.CanFinishAfterBuild(session);
			panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
			panel.RefreshDisplayStatus();
		}
		OnPropertyChanged(nameof(CanUseDocumentOutput));
		OnPropertyChanged(nameof(CanSaveProject));
		OnPropertyChanged(nameof(CanUseManufacturingOutput));
		OnPropertyChanged(nameof(CanApplyTemplatePreview));
		OnPropertyChanged(nameof(HasPendingTemplateChanges));
		OnPropertyChanged(nameof(IsPlantClipOpen));
	}

	/// <summary>
	/// 平板折边会话有未落定的改动时，为属于会话的物件给出输出拦截说明；可以输出或物件
	/// 不属于会话时为 null。
	/// </summary>
	private TemplateOutputBlock PlantClipOutputBlock(Guid itemId)
	{
		var edit = _pclEdit;
		// Null means no block: no session, a session that can already output, or no panel.
		if (edit is null || edit.CanOutput || _pclPanel is null)
		{
			return null;
		}
		var instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
		// An item belongs to the session if the document instance lists it as an output or it is
		// one of the session's own item ids.
		if (!(instance is not null && instance.Outputs.Any(o => o.ItemId == itemId) || _pclItemIds.ContainsValue(itemId)))
		{
			return null;
		}
		// Falls back to the session name when the item is no longer in the document.
		var name = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _pclName;
		bool hasProblem;
		string note;
		var failures = edit.DraftErrors.ToArray();
		// Causes are checked in a fixed order: no saved version or no instance, then draft errors,
		// then Building, then an Invalid build with a recorded failure, else not generated.
		if (edit.Committed is null || instance is null)
		{
			note = CadTexts["PlantClip.Host.OutputNoSaved"];
			// 没存版本：没有可以指向的问题字段。
			hasProblem = false;
		}
		else if (failures.Length != 0)
		{
			// 先于 Building 看：这一拍参数来自用户，没过检查就是此刻的原因。
			note = TemplateDraftCauses(_pclPanel, failures);
			// Pointable only when the first error is tied to a field key.
			hasProblem = failures[0].Key is not null;
		}
		else if (edit.State == TemplateEditState.Building)
		{
			note = CadTexts["Template.Host.OutputBlock.Building"];
			hasProblem = false;
		}
		else if (edit.State == TemplateEditState.Invalid && _pclFailure is (var location, var message, _))
		{
			// The failure message is produced lazily by calling it, then trimmed and combined with
			// the field's place on the panel.
			note = CadTexts.Format("Template.Host.OutputBlock.FailureFull", CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_pclPanel, location), TemplateTrimSentence(message())));
			hasProblem = location is not null;
		}
		else
		{
			note = CadTexts["Template.Host.OutputBlock.NotGenerated"];
			hasProblem = false;
		}
		return TemplateOutputBlockFor(itemId, name, "PlantClip", edit.Committed?.ResultVersion, note, note, hasProblem);
	}

	/// <summary>
	/// 定位产出问题：取首个草稿错误的字段，构建失败时退回失败位置，交给 <see cref="PlantClipLocate"/>。
	/// 物件不属于会话时返回 false。
	/// </summary>
	private bool LocatePlantClipOutputProblem(Guid itemId)
	{
		var edit = _pclEdit;
		if (edit is null || _pclPanel is null || !_pclItemIds.ContainsValue(itemId))
		{
			return false;
		}
		// The first draft error key wins; only with no draft errors and an Invalid state does the
		// recorded failure's Message serve as the location.
		var location = edit.DraftErrors.Keys.FirstOrDefault() ?? (edit.State == TemplateEditState.Invalid ? _pclFailure?.Message : null);
		if (location is not null)
		{
			PlantClipLocate(location);
		}
		// Returns true for any session item even when nothing was found to locate.
		return true;
	}

	/// <summary>
	/// 外部改动（撤销/重做/删除/属性编辑）落定后让会话认账：换了项目或部件被删时关闭，
	/// 产出未变时只刷新，否则按文档里的实例重载。
	/// </summary>
	private void SynchronizePlantClipSession()
	{
		// Nothing happens while _pclCommitting is set or when no session and panel are open.
		if (!_pclCommitting && _pclEdit is { } edit && _pclPanel is not null)
		{
			var document = _session.Document;
			if (document.ProjectId != edit.ProjectId)
			{
				// 切换项目：会话和画布都绑在当前项目上，不能带着切入前的物件工作。
				ClosePlantClip();
				return;
			}
			// Only a new document instance triggers work; if its objects, procedural data and
			// items are the same references as before, only the dimensions are refreshed.
			if (!ReferenceEquals(document, _pclObservedDocument))
			{
				var previousDocument = _pclObservedDocument;
				_pclObservedDocument = document;
				if (previousDocument is not null
					&& ReferenceEquals(previousDocument.Objects, document.Objects)
					&& ReferenceEquals(previousDocument.Procedural, document.Procedural)
					&& ReferenceEquals(previousDocument.Items, document.Items))
				{
					RefreshViewportDimensions();
					return;
				}
				var element = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId);
				if (!edit.IsApplied)
				{
					// 预览尚未应用：部件不在文档里时重新锚定预览。
					if (element is null)
					{
						ReanchorPlantClipPreviewAsync(edit);
					}
					return;
				}
				if (element is null)
				{
					// Read before closing, because ClosePlantClip disposes and drops the session.
					var dropped = !edit.CanOutput;
					ClosePlantClip();
					SetCadDisplayStatus(DesktopDisplayMessage.Raw(dropped ? CadTexts["PlantClip.Host.RemovedPending"] : CadTexts["PlantClip.Host.Removed"]), false);
					return;
				}
				var committed = edit.Committed;
				// Matching fingerprint and result version mean the stored part is still what this
				// session committed.
				if (committed is not null && element.Instance.InputFingerprint == committed.InputFingerprint && element.Instance.ResultVersion == committed.ResultVersion)
				{
					// 产出未变：无需重建，仅刷新护栏与候选显示。
					UpdatePlantClipEligibility();
					RefreshPlantClipPanel();
					RefreshViewportDimensions();
					return;
				}
				// Captured before the pending steps are dropped, to pick the reload message.
				var hadPending = !edit.CanOutput;
				DropPlantClipPendingSteps();
				ReloadPlantClipFrom(element.Instance, hadPending ? "PlantClip.Host.SyncedDraftDropped" : "Template.Host.Synced");
			}
		}
	}

	/// <summary>
	/// 改选前的离开：目标物件全在会话构成里时不是离开而是定位；预览未应用时拦住改选；
	/// 可以输出时直接关闭；否则先询问是否丢弃，本次改选不生效。
	/// </summary>
	private bool TryLeavePlantClipForItems(IReadOnlyCollection<Guid> itemIds)
	{
		if (_pclEdit is not { } edit)
		{
			return true;
		}
		// A selection made only of session items counts as navigation and is allowed; an empty
		// selection falls through to the leave checks.
		if (itemIds.Count > 0 && itemIds.All(_pclItemIds.ContainsValue))
		{
			// 单选时聚焦对应的部件角色；同一物件被多个部件引用时取第一个匹配到的角色。
			if (itemIds.Count == 1 && _pclItemIds.FirstOrDefault(p => p.Value == itemIds.First()).Key is { } part)
			{
				FocusPlantClipRole(part);
			}
			return true;
		}
		if (!edit.IsApplied)
		{
			_pclPanel.SetStatusResource("PlantClip.Host.PreviewSwitchBlocked");
			return false;
		}
		if (edit.CanOutput)
		{
			ClosePlantClip();
			return true;
		}
		// Runs without awaiting and returns false so the change does not apply now; the ids are
		// copied into an array so AskLeavePlantClipAsync can reapply them after a discard.
		_ = AskLeavePlantClipAsync([.. itemIds]);
		return false;
	}

	private async Task AskLeavePlantClipAsync(Guid[] targetItems)
	{
		var answer = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.PlantClip"], CadTexts["PlantClip.Host.SwitchBody"], "continue", CadTexts["Template.Host.ContinueFix"], [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]);
		// Any answer other than discard, including a cancelled dialog, keeps the session and the
		// current selection.
		if (answer != "discard")
		{
			return;
		}
		ClosePlantClip();
		// 丢弃后按来意改选：目标都还在文档里就选上，否则清空选中，画布、场景树与底部呈现保持一致。
		if (targetItems.Length != 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
		{
			SelectDesignItems(targetItems);
		}
		else
		{
			ClearDesignItemSelection();
		}
		RefreshObjectTree();
		SchedulePreviewRefresh(true);
	}

	/// <summary>
	/// 离开会话前确认「继续修改还是丢弃」。询问期间会话已被换掉时，以会话是否已关闭为准。
	/// </summary>
	private async Task<bool> LeavePlantClipAsync(string target)
	{
		if (_pclEdit is { } edit && !edit.CanOutput && _pclPanel is not null)
		{
			var body = CadTexts.Format("Template.Host.LeaveBody", _pclName, TemplatePendingText(edit), TemplateKeptText("Template.Host.Kept.PlantClip", edit.Committed), target);
			var answer = await DeskPlateDialog.AskAsync(
				CadTexts["Template.Host.PendingTitle.PlantClip"],
				body,
				"continue",
				CadTexts["Template.Host.ContinueFix"],
				[("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
			// The dialog awaits the user, during which the session may be closed or replaced; if
			// so, leaving succeeds only when no session remains.
			if (!ReferenceEquals(edit, _pclEdit))
			{
				return _pclEdit is null;
			}
			if (answer != "discard")
			{
				return false;
			}
			ClosePlantClip();
			return true;
		}
		// No unsettled changes: close immediately and allow leaving.
		ClosePlantClip();
		return true;
	}

	/// <summary>
	/// 在模板卡上定位指定部件（产出被拦截说明的「跳转」）。部件不在当前构成里或已是焦点时
	/// 视同无事发生。
	/// </summary>
	public void FocusPlantClipRole(string role)
	{
		// The role must be one of the members for the current style value; otherwise the request
		// is ignored.
		if (_pclPanel is null
			|| !PlantClipMembers.Members(
				PlantClipParameterResolver.E(PlantClipValues(), "style")).Contains(role))
		{
			return;
		}
		if (_pclFocusRole == role)
		{
			// 已是焦点：跳过不是推进的定位。
			return;
		}
		_pclFocusRole = role;
		OnPropertyChanged(nameof(PlantClipFocusRole));
		RefreshPlantClipPanel();
		RefreshViewportDimensions();
	}

	/// <summary>
	/// Only the mount tab maps to plant; every other tab id maps to overall.
	/// </summary>
	private static string PlantClipTabGroup(string tab)
		=> tab == "mount" ? "plant" : "overall";

	/// <summary>
	/// 字段的标签页归属：焦点跟着用户新改的字段走，认不出的字段留在当前页。
	/// </summary>
	private static string PlantClipFieldGroup(string field, string current)
	{
		// Exact ids are matched before the prefix rules: "r.x" goes to plant by prefix, while an
		// unrecognised "q.z" keeps the current group.
		return field switch
		{
			"style" => "overall",
			"m.src" or "c.Dc" or "c.gs" => "plant",
			"c.Dp" or "c.gp" or "c.P" => "stake",
			"s.res" or "c.hs" or "c.eh" or "c.wb" or "c.ex" or "c.kw" or "c.t" or "c.b" or "c.k" => "body",
			"s.win" or "s.W" or "s.H" => "strap",
			_ when field.StartsWith("r.", StringComparison.Ordinal) => "plant",
			_ when field.StartsWith("k.", StringComparison.Ordinal) => "stake",
			_ when field.StartsWith("t.", StringComparison.Ordinal) => "strap",
			_ => current,
		};
	}

	private void PlantClipPanelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
	{
		// Reacts only to SelectedTab changes raised by the current panel, and ignores a null tab.
		if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab)
			|| !ReferenceEquals(sender, _pclPanel)
			|| _pclPanel?.SelectedTab is not { } tab)
		{
			return;
		}
		_pclLastFieldGroup = PlantClipTabGroup(tab.Id);
		RefreshViewportDimensions();
	}

	/// <summary>
	/// 快速解析：按定义铺齐字段目录并校验；有缺项或结构性问题时直接带回这些问题，否则标记
	/// 可见字段，并以当前门形的问题作结果。
	/// </summary>
	private TorviNia.Core.Templates.TemplateParameterResolution PlantClipResolveQuick(
		IReadOnlyDictionary<string, TemplateParameterValue> values)
	{
		// Works on an ordinal copy so filling missing sources never alters the caller's
		// dictionary.
		var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
		PlantClipMembers.FillMissingSources(copy);
		var def = PlantClipTemplateDefinition.Definition;
		// 字段目录先铺齐，全部先置为未激活。
		var resolved = def.Parameters.ToDictionary(
			p => p.Id,
			p => new TemplateResolvedField(false, p.Minimum, p.Maximum),
			StringComparer.Ordinal);
		var issues = TemplateParameterValidator.Validate(def, copy).Issues;
		var sources = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
		// Returns early with all fields inactive when any defined parameter is still missing or
		// there are structural issues; finite issues on NumberKeys are left to the model instead.
		if (def.Parameters.Any(p => !copy.ContainsKey(p.Id))
			|| issues.Any(i => i.Code is "allowlist" or "unknown" or "type"
				// 刻度类数字键的 finite 问题不在这里拦。
				|| i.Code == "finite" && !PlantClipTemplateDefinition.NumberKeys.Contains(i.ParameterId)))
		{
			return new TorviNia.Core.Templates.TemplateParameterResolution(copy, resolved, [.. issues], sources);
		}
		foreach (var key in PlantClipParameterResolver.VisibleKeys(copy))
		{
			// Only keys present in the definition's catalog can be activated.
			if(resolved.TryGetValue(key, out var f)) resolved[key] = f with { IsActive = true };
		}
		var model = PlantClipCurrentModel(copy);
		// With no model yet there are no model issues to report.
		if(model is null) return new TorviNia.Core.Templates.TemplateParameterResolution(copy, resolved, Array.Empty<TemplateValidationIssue>(), sources);
		return new TorviNia.Core.Templates.TemplateParameterResolution(copy, resolved, model.Issues, sources);
	}

	/// <summary>
	/// 当前值对应的门形：缓存里有就直接给出；否则在后台求值，先回上一次的门形并标记为忙。
	/// </summary>
	private (PlantClipModel Model, bool Busy) PlantClipModelFor(IReadOnlyDictionary<string, TemplateParameterValue> values)
	{
		var device = PlantClipCurrentDevice();
		// A cache hit also updates the last model, so later busy results fall back to it.
		var cached = PlantClipEvaluator.TryCached(values, device);
		if (cached is not null)
		{
			_pclLastModel = cached;
			return (cached, false);
		}
		// The key joins the input key and the device key; a request with the same key as the
		// running evaluation does not start another.
		var key = $"{PlantClipParameterResolver.InputKey(values)}|{device.Key}";
		if (key != _pclEvalKey)
		{
			// Without a panel no evaluation starts, yet the result is still reported as busy.
			switch (_pclPanel)
			{
				case { } vm:
				{
					_pclEvalCancel?.Cancel();
					var cancel = _pclEvalCancel = new CancellationTokenSource();
					_pclEvalKey = key;
					// The background task gets its own copy of the values.
					var dict = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
					_pclEvaluation = EvaluatePlantClipInBackgroundAsync(vm, dict, key, device, cancel.Token);
					break;
				}
			}
		}
		// The model may be null before any evaluation has finished.
		return (_pclLastModel, true);
	}

	private async Task EvaluatePlantClipInBackgroundAsync(
		TemplateSettingsViewModel vm,
		Dictionary<string, TemplateParameterValue> values,
		string key,
		PlantClipDevice device,
		CancellationToken token)
	{
		try
		{
			var model = await Task.Run(() =>
				PlantClipEvaluator.EvaluateCached(values, device, token: token), token);
			// Results are dropped when cancelled, when the panel has changed, or when a newer key
			// has replaced this one.
			if (token.IsCancellationRequested || !ReferenceEquals(vm, _pclPanel) || _pclEvalKey != key)
			{
				return;
			}
			_pclLastModel = model;
			// Clearing the key lets a later request with the same values start a new evaluation if
			// the cache misses.
			_pclEvalKey = null;
			vm.RefreshResolution();
			RefreshPlantClipPanel();
			RefreshViewportDimensions();
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested)
		{
		}
		catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
		{
			// Errors are reported only while this evaluation is still current for the same panel.
			if (ReferenceEquals(vm, _pclPanel) && _pclEvalKey == key)
			{
				_pclEvalKey = null;
				vm.SetFailureStatus(ex, false);
			}
		}
	}
}
