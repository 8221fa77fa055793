/*
 * Wires the holiday pendant editor into the CAD editor host: leave and switch guards, panel
 * validation, background model evaluation and the search for fix candidates. Panel resolution
 * validates values synchronously and builds a model only from the evaluator cache; a miss starts a
 * cancellable background evaluation that refreshes the panel when it finishes. Fix candidates
 * follow the same pattern, keyed by inputs and device. Each pipeline keeps its own key,
 * cancellation source and last result, and a finished run is dropped if the panel or key changed
 * meanwhile.
 */
namespace Brinelor.Desktop.App.ViewModels;

using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;

// 节日吊牌宿主：离开守卫、面板校验、后台求值与候补修正的接线。
public sealed partial class CadEditorViewModel
{
	/// <summary>
	/// Cancels the previous evaluation when a new key arrives; paired with _hpdEvalKey, which names
	/// the evaluation in flight.
	/// </summary>
	private CancellationTokenSource? _hpdEvalCancel;
	private string? _hpdEvalKey;
	/// <summary>
	/// Last completed model, shown while a newer evaluation is still pending.
	/// </summary>
	private HolidayPendantModel? _hpdLastModel;
	/// <summary>
	/// Fix candidates already found for one key, returned directly while the key still matches.
	/// </summary>
	private (string Key, IReadOnlyList<HolidayPendantFix> Fixes)? _hpdFixes;
	/// <summary>
	/// Non-null only while a fix search runs, because a finished search sets it back to null.
	/// </summary>
	private CancellationTokenSource? _hpdFixCancel;
	private string? _hpdFixKey;

	// 询问「继续修正」/「放弃直接切换」，放弃 = 关掉吊牌会话再去目标。
	private async System.Threading.Tasks.Task AskLeaveHolidayPendantAsync(System.Guid[]? targetItems)
	{
		if (await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.HolidayPendant"],
			CadTexts["HolidayPendant.Host.SwitchBody"],
			"continue", CadTexts["Template.Host.ContinueFix"],
			new[] { ("discard", CadTexts["Template.Host.DiscardSwitch"], "danger") }) != "discard")
		{
			return;
		}

		// 关掉会话后目标仍全在才选中，否则清空选择
		CloseHolidayPendant();
		// Targets are checked after closing because closing the session may change _session.Items;
		// one missing id clears the whole selection.
		if (targetItems is { Length: > 0 } && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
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

	// 手动切/关页或关文档的守卫：能输出就直接关；否则询问。
	private async System.Threading.Tasks.Task<bool> LeaveHolidayPendantAsync(string target)
	{
		var edit = _hpdEdit;
		// Nothing is lost when there is no edit, the edit can already output, or no panel is open,
		// so closing needs no question.
		if (edit is null || edit.CanOutput || _hpdPanel is null)
		{
			CloseHolidayPendant();
			return true;
		}

		var body = CadTexts.Format("Template.Host.LeaveBody", _hpdName,
			TemplatePendingText(edit), TemplateKeptText("Template.Host.Kept.HolidayPendant", edit.Committed), target);
		var choice = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.HolidayPendant"], body,
			"continue", CadTexts["Template.Host.ContinueFix"],
			new[] { ("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger") });
		// The dialog awaits, so the session may have been replaced or closed meanwhile; in that
		// case leaving counts as allowed only if no edit session remains.
		if (!ReferenceEquals(edit, _hpdEdit))
		{
			return _hpdEdit is null;
		}

		if (choice != "discard")
		{
			return false;
		}

		CloseHolidayPendant();
		return true;
	}

	// 只接受主体角色；角色或区域有变才刷新面板与尺寸
	public void FocusHolidayPendantRole(string role)
	{
		if (_hpdPanel is null || role is not "body")
		{
			return;
		}

		// A call with the same role still counts as a change while a region is selected, so
		// refocusing the body clears the region.
		var changed = _hpdFocusRole != role || _hpdRegion is not null;
		_hpdFocusRole = role;
		if (!changed)
		{
			return;
		}

		_hpdRegion = null;
		OnPropertyChanged(nameof(HolidayPendantFocusRole));
		OnPropertyChanged(nameof(HolidayPendantRegion));
		RefreshHolidayPendantPanel();
		RefreshViewportDimensions();
	}

	/// <summary>
	/// Maps a panel tab id to a dimension group, for example "shape" to "body" and "hang" to
	/// "hole"; every other tab maps to "overall".
	/// </summary>
	private static string HolidayPendantTabGroup(string tab) => tab switch
	{
		"shape" => "body",
		"hang" => "hole",
		_ => "overall",
	};

	// 步骤→页签分组；未知归当前 → 不跳
	private static string HolidayPendantFieldGroup(string field, string current) => field switch
	{
		"st" or "theme" or "b.sh" or "b.L" or "b.W" or "b.R" or "b.t" or "o.w" or "b.lock" => "body",
		"c.dp" or "c.hh" => "depth",
		"out.pose" or "out.rot" => "overall",
		"bridge" => "bridge",
		_ when HolidayPendantTemplateDefinition.IsBridgeNumber(field) => "bridge",
		_ when field.StartsWith("pt.", System.StringComparison.Ordinal)
			|| field.StartsWith("sn.", System.StringComparison.Ordinal)
			|| field.StartsWith("tx.", System.StringComparison.Ordinal) || field == "import" => "content",
		_ when field.StartsWith("h.", System.StringComparison.Ordinal) || field == "suggest" => "hole",
		_ when field.StartsWith("r.", System.StringComparison.Ordinal) => "ref",
		_ => current,
	};

	private void HolidayPendantPanelPropertyChanged(object? sender, PropertyChangedEventArgs args)
	{
		// Reacts only to tab changes on the current panel, so events from a panel already replaced
		// are ignored.
		if (args.PropertyName is not nameof(TemplateSettingsViewModel.SelectedTab)
			|| sender != _hpdPanel || _hpdPanel?.SelectedTab is not { } tab)
		{
			return;
		}

		_hpdLastFieldGroup = HolidayPendantTabGroup(tab.Id);
		RefreshViewportDimensions();
	}

	// ---------- 面板 ----------

	private TemplateParameterResolution HolidayPendantResolveQuick(IReadOnlyDictionary<string, TemplateParameterValue> values)
	{
		// 先做结构校验；过关后再建模型
		var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
		// Missing sources are filled on a copy, leaving the caller's dictionary unchanged.
		HolidayPendantTemplateDefinition.FillMissingSources(copy);
		var definition = HolidayPendantTemplateDefinition.Definition;
		var fields = definition.Parameters.ToDictionary(p => p.Id,
			p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
		var structural = TemplateParameterValidator.Validate(definition, copy).Issues;
		IReadOnlyDictionary<string, string> suggestions = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());

		// 缺参数、类型/白名单/未知键、非数值字段的 finite 直接回结构问题；
		// 数值字段的 finite 只算未填完，放行给模型
		var blocked = definition.Parameters.Any(p => !copy.ContainsKey(p.Id))
			|| structural.Any(i => i.Code is "allowlist" or "unknown" or "type"
				|| (i.Code is "finite" && !HolidayPendantTemplateDefinition.NumberKeys.Contains(i.ParameterId)));
		if (blocked)
		{
			return new TemplateParameterResolution(copy, fields, [.. structural], suggestions);
		}

		// 可见字段标为激活
		foreach (var id in HolidayPendantParameterResolver.VisibleKeys(copy))
		{
			if (fields.TryGetValue(id, out var field))
			{
				fields[id] = field with { IsActive = true };
			}
		}

		// May return null while evaluation runs in the background; the panel then shows no issues
		// rather than stale ones.
		var model = HolidayPendantCurrentModel(copy);
		if (model is null)
		{
			// 模型还没出来：先不报问题
			return new TemplateParameterResolution(copy, fields, [], suggestions);
		}

		return new TemplateParameterResolution(copy, fields, [.. model.Validation], suggestions);
	}

	// 缓存命中同步出模型；否则在后台求值，返回 (上一个模型, true)
	private (HolidayPendantModel? Model, bool Pending) HolidayPendantModelFor(IReadOnlyDictionary<string, TemplateParameterValue> values)
	{
		var device = HolidayPendantCurrentDevice();
		var inputs = HolidayPendantInputsCached(values);
		if (inputs is not null)
		{
			// 缓存命中才同步出 model
			var cached = HolidayPendantEvaluator.TryCached(inputs, device);
			if (cached is not null)
			{
				_hpdLastModel = cached;
				return (cached, false);
			}
		}

		// Without resolved inputs the key marks text as pending, so the key differs from the full
		// evaluator key once inputs are ready; the device key is always appended so a device
		// change forces a new evaluation.
		var key = (inputs is null
				? $"{HolidayPendantParameterResolver.InputKey(values)}|{HolidayPendantSvgSourceKey(values)}|text-pending"
				: HolidayPendantEvaluator.CacheKey(inputs, device))
			+ "|" + device.Key;
		// A new run starts only for a key not already in flight, so repeated refreshes with
		// unchanged values do not restart it.
		if (key != _hpdEvalKey && _hpdPanel is { } panel)
		{
			// 求值放后台线程，取消上一轮
			_hpdEvalCancel?.Cancel();
			var cancellation = _hpdEvalCancel = new CancellationTokenSource();
			_hpdEvalKey = key;
			// The snapshot keeps later panel edits from changing the values the background run
			// reads.
			var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
			_hpdEvaluation = EvaluateHolidayPendantInBackgroundAsync(panel, snapshot, key, device, cancellation.Token);
		}

		return (_hpdLastModel, true); // 求值中：先显示上一个模型
	}

	private async System.Threading.Tasks.Task EvaluateHolidayPendantInBackgroundAsync(TemplateSettingsViewModel vm,
		Dictionary<string, TemplateParameterValue> values, string key, HolidayPendantDevice device,
		CancellationToken token)
	{
		try
		{
			var inputs = await HolidayPendantInputsAsync(values, token);
			var model = await Task.Run(() => HolidayPendantEvaluator.EvaluateCached(inputs, device, token), token);
			// A result is discarded if it was cancelled, the panel was replaced or a newer key
			// took over.
			if (token.IsCancellationRequested || !ReferenceEquals(vm, _hpdPanel) || _hpdEvalKey != key)
			{
				return;
			}

			_hpdLastModel = model;
			// Clearing the key marks that no evaluation is in flight.
			_hpdEvalKey = null;
			// 结果到了再同步一次结果页与面板
			vm.RefreshResolution();
			RefreshHolidayPendantPanel();
			RefreshViewportDimensions();
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested)
		{
			// 新一轮求值已取消本轮
		}
		catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
		{
			// Failures of these three exception types are shown on the panel only when they belong
			// to the current request.
			if (!ReferenceEquals(vm, _hpdPanel) || _hpdEvalKey != key)
			{
				return;
			}

			_hpdEvalKey = null;
			vm.SetFailureStatus(ex);
		}
	}

	private (IReadOnlyList<HolidayPendantFix> Fixes, bool Checking) HolidayPendantFixesFor(
		IReadOnlyDictionary<string, TemplateParameterValue> values, HolidayPendantModel model)
	{
		// Without errors there is nothing to fix and nothing to check.
		if (!model.Errors.Any())
		{
			return ([], false);
		}

		var device = HolidayPendantCurrentDevice();
		// 候补按同一缓存键只算一次，结果缓存
		var inputs = HolidayPendantInputsCached(values);
		var key = (inputs is not null
				? HolidayPendantEvaluator.CacheKey(inputs, device)
				: HolidayPendantParameterResolver.InputKey(values))
			+ "|" + device.Key;
		if (_hpdFixes is { } cached && cached.Key == key)
		{
			return (cached.Fixes, false);
		}

		// Starts a search only when none is running or the running one is for another key.
		if (_hpdPanel is { } panel && (_hpdFixCancel is null || _hpdFixKey != key))
		{
			_hpdFixCancel?.Cancel();
			var cancellation = _hpdFixCancel = new CancellationTokenSource();
			_hpdFixKey = key;
			var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
			_hpdFixTask = FindHolidayPendantFixesAsync(panel, snapshot, model, key, device, cancellation.Token);
		}

		return ([], true);
	}

	private async System.Threading.Tasks.Task FindHolidayPendantFixesAsync(TemplateSettingsViewModel vm,
		Dictionary<string, TemplateParameterValue> values, HolidayPendantModel model, string key,
		HolidayPendantDevice device, CancellationToken token)
	{
		try
		{
			var inputs = await HolidayPendantInputsAsync(values, token);
			var fixes = await Task.Run(() =>
			{
				var ordered = new List<HolidayPendantFix>();
				// 错误优先，再看警告；最多收集 4 条
				foreach (var issue in model.Errors.Concat(model.Notes.Where(n => n.Level == "warn")))
				{
					// The limit is checked before each issue, so one issue can push the list past
					// four; Take(4) trims it. For example, 3 fixes from the first error and 3 new
					// ones from the second make 6, the loop stops and the first 4 remain.
					if (ordered.Count >= 4)
					{
						break;
					}

					// 复用同一份输入资源；按动作去重
					foreach (var fix in HolidayPendantFixes.For(inputs, issue,
						HolidayPendantFixes.SameResources(inputs), device, token))
					{
						// Fixes with the same action count once, whichever issue produced them
						// first.
						if (!ordered.Any(x => HolidayPendantFixAction(x) == HolidayPendantFixAction(fix)))
						{
							ordered.Add(fix);
						}
					}
				}

				var final = new List<HolidayPendantFix>();
				final.AddRange(ordered.Take(4));
				return (IReadOnlyList<HolidayPendantFix>)final;
			}, token);
			if (token.IsCancellationRequested || !ReferenceEquals(vm, _hpdPanel) || _hpdFixKey != key)
			{
				return;
			}

			_hpdFixes = (key, fixes);
			_hpdFixCancel = null;
			RefreshHolidayPendantPanel();
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested)
		{
			// 新一轮候补验证已取消本轮
		}
	}

	internal async System.Threading.Tasks.Task WaitHolidayPendantBackgroundAsync()
	{
		for (var i = 0; i < 8; i++)
		{
			var evaluation = _hpdEvaluation;
			var fixes = _hpdFixTask;
			// The continuation absorbs faults and cancellation, so waiting never throws.
			await Task.WhenAll(evaluation, fixes).ContinueWith(static _ => { }, TaskScheduler.Default);
			// 候补结果可反过来启动新一轮求值；稳定态只在两个管线都静止时返回
			await Task.Yield();
			// Returns once neither task field was replaced during the wait; after 8 rounds it
			// returns regardless.
			if (ReferenceEquals(evaluation, _hpdEvaluation) && ReferenceEquals(fixes, _hpdFixTask))
			{
				return;
			}
		}
	}

	// ---------- 结果页 ----------

	// 先要求输入已完成；加满时提示，否则加一座桥并定位到桥分组
	public void AddHolidayPendantBridge()
	{
		if (_hpdEdit is not { } edit || _hpdPanel is not { } panel)
		{
			return;
		}

		// Incomplete input blocks adding a bridge; the user is sent to the field that still needs
		// input.
		if (HolidayPendantPendingInput(edit) is { } inputBlock)
		{
			HolidayPendantLocate(inputBlock);
			return;
		}

		var values = HolidayPendantValues();
		var next = HolidayPendantParameterResolver.AddBridge(values, 0, 0, 0, 0, 2); // the bridge slot descriptors' defaults (019: coordinates 0, width 2)
		// A null result means no bridge slot is free.
		if (next is null)
		{
			panel.SetLocalizedStatus(() => CadTexts["HolidayPendant.Bridge.AddFull"]);
			return;
		}

		SetHolidayPendantValues(next);
		panel.RefreshResolution();
		var name = HolidayPendantParameterResolver.BridgeName(
			next.Values.OfType<TemplateTextValue>()
				.First(t => t.Value.StartsWith("br:", System.StringComparison.Ordinal)).Value);
		_hpdNote = () => CadTexts.Format("HolidayPendant.Host.BridgeAdded", name);
		_hpdLastFieldGroup = "bridge";
		// The previous values are passed along with the bridge step so the step change can compare
		// against the state before the bridge was added.
		HolidayPendantStepChanged("bridge", values);
	}
}
