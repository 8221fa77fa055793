/*
 * Handles edits to the desk plate template fields in the CAD editor. A field change passes through
 * an exception filter into the core handler. The core handler may ask the user about a structure
 * or link change, collect dependent values into an updates map, write them back and schedule a
 * rebuild. Reverting loads the committed instance back into the edit session and the panel, and
 * font faces are then resolved in the background. The shared fields hold the chosen faces, the
 * last built QR snapshots and the pending delay token, and _deskUpdating makes the handlers ignore
 * changes made while values are written in code.
 */
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
	private DesktopTemplateFontFace? _deskMainFace;
	private DesktopTemplateFontFace? _deskSubFace;
	private IReadOnlyDictionary<string, TemplateQrCodeSnapshot>? _deskLastQr;
	private CadDocument? _deskCandidate;
	private TemplateBuildTicket? _deskTicket;
	private CancellationTokenSource? _deskDelay;
	/// <summary>
	/// Set only while ReloadDeskPlateFrom resolves drafts; the field, draft and font handlers
	/// return early while it is true.
	/// </summary>
	private bool _deskUpdating;
	private string? _deskBlocked;
	private Func<string>? _deskAdaptNote;

	private async Task HandleDeskPlateFieldChangedAsync(string field)
	{
		// Only these four exception types become a failure status on the settings panel; any other
		// exception faults the returned task.
		try
		{
			await HandleDeskPlateFieldCoreAsync(field);
		}
		catch (Exception x) when (x is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
		{
			TemplateSettingsViewModel? settings = TemplateSettings;
			if (settings is not null) settings.SetFailureStatus(x);
		}
	}

	public void RevertDeskPlateToCommitted()
	{
		// Reverting needs a committed part-set instance and an open panel; without both nothing
		// changes.
		if (_deskEdit?.Committed is not CadPartSetTemplateInstance committed || _deskPanel is null) return;
		ReloadDeskPlateFrom(committed, "Template.Host.DraftDiscarded");
	}

	private void ReloadDeskPlateFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
	{
		TemplateEditSession<CadPartSetTemplateInstance>? edit = _deskEdit;
		TemplateSettingsViewModel? vm = _deskPanel;
		if (edit is null || vm is null) return;
		_deskDelay?.Cancel();
		edit.Invalidate();
		// This must be computed before SetDeskPlateValues overwrites the current values, or the
		// comparison would always find the fonts equal.
		bool fontsChanged = !SameDeskPlateFonts(DeskPlateValues(), instance.Parameters);
		SetDeskPlateValues(instance.Parameters);
		_deskUpdating = true;
		try
		{
			// The keys are copied first so the loop does not enumerate DraftErrors while
			// ResolveDraft changes it.
			foreach (var path in edit.DraftErrors.Keys.ToArray())
			{
				edit.ResolveDraft(path);
				vm.NotifyDraft(path, false, null);
			}
		}
		finally
		{
			_deskUpdating = false;
		}

		(TemplateBuildTicket ticket, _) = edit.BeginBuild(instance.InputFingerprint);
		edit.TryAccept(ticket, instance, true, new TemplateResultCapabilities(true, true));
		edit.ConfirmCommitted(instance);
		_deskResult = instance;
		_deskResultVersion = instance.ResultVersion;
		_deskLastQr = instance.QrCodes;
		_deskSavedOutlines = instance.TextOutlines;
		_deskSavedPatterns = instance.Patterns;
		// A null PatternSources becomes an empty ordinal map, so later lookups need no null check.
		_deskPatternSources = instance.PatternSources?.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal) ?? new Dictionary<string, string>(StringComparer.Ordinal);
		// ToDictionary throws ArgumentException if two outputs share a role.
		_deskItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
		_deskCandidate = null;
		_deskTicket = null;
		_deskBlocked = null;
		_deskAdaptNote = null;
		// If the restored parameters make the back face uneditable, editing falls back to the
		// front face.
		if (!DeskPlateParameterResolver.IsBackEditable(instance.Parameters)) _deskFace = "front";
		vm.IsApplied = true;
		vm.IsBuilding = false;
		vm.ShowDiscardDraft = false;
		vm.SetStatusResource(statusResourceKey, instance.ResultVersion);
		ClearDeskPlateGeometryErrors(vm);
		// Faces are cleared and the fields refreshed at once, while the real faces are looked up
		// without awaiting.
		if (fontsChanged)
		{
			_deskMainFace = null;
			_deskSubFace = null;
			RefreshDeskPlateFontFields(vm);
			_ = RestoreDeskPlateFontsAsync(edit, instance);
		}
		UpdateDeskPlateEligibility();
		RefreshDeskPlatePanel();
	}

	private static bool SameDeskPlateFonts(IReadOnlyDictionary<string, TemplateParameterValue> a, IReadOnlyDictionary<string, TemplateParameterValue> b)
	{
		return DeskPlateParameterResolver.T(a, "fontMain") == DeskPlateParameterResolver.T(b, "fontMain")
			&& DeskPlateParameterResolver.T(a, "fontSub") == DeskPlateParameterResolver.T(b, "fontSub");
	}

	private async Task RestoreDeskPlateFontsAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, CadPartSetTemplateInstance instance)
	{
		(DesktopTemplateFontFace main, DesktopTemplateFontFace sub) = await ResolveDeskPlateFontsAsync(instance, instance.Parameters, CancellationToken.None);
		// The looked-up faces are dropped if the session was replaced, the panel closed, a face
		// was picked meanwhile or the font parameters changed, so a slow lookup cannot overwrite a
		// newer choice.
		if (edit != _deskEdit || _deskPanel is not { } target
			|| _deskMainFace is not null || _deskSubFace is not null || !SameDeskPlateFonts(DeskPlateValues(), instance.Parameters)) return;
		_deskMainFace = main;
		_deskSubFace = sub;
		RefreshDeskPlateFontFields(target);
		UpdateDeskPlateEligibility();
	}

	private string? DeskPlateReadinessReason(Guid instanceId)
	{
		// Null means the session belongs to another instance or can already produce output.
		if (_deskEdit is not { } edit || edit.InstanceId != instanceId || edit.CanOutput) return null;
		return CadTexts.Format("DeskPlate.Host.NotReadyReason", _deskSuiteName);
	}

	private async Task<bool> ConfirmDeskPlateDraftBeforeHistoryAsync(bool undo)
	{
		// The user is asked only when an applied session cannot output and has a committed
		// instance; in every other case undo or redo goes ahead.
		if (_deskEdit is not { IsApplied: true, CanOutput: false } edit
			|| edit.Committed is not CadPartSetTemplateInstance committed
			|| _deskPanel is null) return true;
		string action = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.DeskPlate", _deskSuiteName, committed.ResultVersion, undo);
		// Any answer other than a discard, or a session replaced while the dialog was open,
		// cancels the history step.
		if ((action != "discard-undo" && action != "discard-redo") || edit != _deskEdit) return false;
		RevertDeskPlateToCommitted();
		return true;
	}

	private async Task HandleDeskPlateFieldCoreAsync(string field)
	{
		if (_deskUpdating || _deskEdit is not { } edit || TemplateSettings is not { } vm) return;
		Dictionary<string, TemplateParameterValue> values = DeskPlateValues();
		IReadOnlyDictionary<string, TemplateParameterValue>? committed = edit.Committed?.Parameters;

		// Switching "use" is refused while another field has a draft error or the state is
		// Invalid; the value returns to the committed one, or "classic" when nothing is committed.
		if (field == "use" && (edit.DraftErrors.Keys.Any(k => k != "use") || edit.State == TemplateEditState.Invalid))
		{
			SetDeskPlateValues(new Dictionary<string, TemplateParameterValue> { ["use"] = committed?["use"] ?? new TemplateEnumValue("classic") });
			vm.SetStatusResource("DeskPlate.Host.UseBlocked");
			return;
		}
		// The change is recorded with no reason and resolved at once, so a draft error left on
		// this field does not outlive a valid edit.
		edit.ChangeDraft(field, null);
		edit.ResolveDraft(field);

		var updates = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
		switch (field)
		{
			case "structure":
				if (!edit.IsApplied || committed is null) break;
				string committedStructure = ((TemplateEnumValue)committed["structure"]).Value;
				string candidateStructure = DeskPlateParameterResolver.E(values, "structure");
				// The count check is a cheap shortcut before SequenceEqual; if the role lists are
				// the same, no prompt is needed.
				if (DeskPlateGenerator.RolesFor(committedStructure).Count == DeskPlateGenerator.RolesFor(candidateStructure).Count
					&& DeskPlateGenerator.RolesFor(committedStructure).SequenceEqual(DeskPlateGenerator.RolesFor(candidateStructure))) break;
				string? decision = await ConfirmDeskPlateStructureAsync(committedStructure, candidateStructure);
				// The dialog awaits user input, so the session or the panel may have changed by
				// now.
				if (edit != _deskEdit || vm != TemplateSettings) return;
				// Cancelling puts back the committed structure; a rebuild is scheduled only if the
				// values still differ from the committed ones.
				if (decision is null)
				{
					SetDeskPlateValues(new Dictionary<string, TemplateParameterValue> { ["structure"] = committed["structure"] });
					edit.ResolveDraft("structure");
					if (!RestoreCommittedIfUnchanged(edit, DeskPlateValues(), edit.Committed?.Parameters)) ScheduleDeskPlateBuild();
					UpdateDeskPlateEligibility();
					RefreshDeskPlatePanel();
					return;
				}
				// A new instance is created with the candidate structure, and no build is
				// scheduled here; any other decision falls through to adapt and rebuild.
				if (decision == "new-instance")
				{
					await CreateDeskPlateWithStructureAsync(candidateStructure);
					return;
				}
				break;
			case "faceMode":
			case "qrLink":
				await ApplyDeskPlateLinkChangeAsync(field, values, updates);
				if (edit != _deskEdit || vm != TemplateSettings) return;
				break;
			case "frontPattern":
			case "backPattern":
				string layoutKey = field == "frontPattern" ? "frontLayout" : "backLayout";
				// For example, choosing a front pattern other than "none" while frontLayout is
				// "center" moves frontLayout to "text-left".
				if (DeskPlateParameterResolver.E(values, field) != "none" && DeskPlateParameterResolver.E(values, layoutKey) == "center")
					updates[layoutKey] = new TemplateEnumValue("text-left");
				break;
			case "qrSizeMode":
				ConvertDeskPlateQrSize(values, updates);
				break;
		}
		// Editability is checked on the values overlaid with the pending updates, where Last makes
		// the update win, because SetDeskPlateValues has not run yet.
		if (!DeskPlateParameterResolver.IsBackEditable(updates.Count == 0 ? values : values.Concat(updates).GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.Last().Value))) _deskFace = "front";
		if (updates.Count > 0) SetDeskPlateValues(updates);
		if (field == "structure") AdaptDeskPlateAfterStructureSwitch();
		if (field == "use")
		{
			vm.Title = CadTexts[DeskValue("use") == "qr" ? "Template.Title.QrStand" : "Template.Title.DeskPlate"];
			OnPropertyChanged(nameof(TemplateLockBannerTitle));
			if (DeskValue("use") == "qr")
			{
				await OfferDeskPlateQrFitAsync(CancellationToken.None);
			}
			// The QR fit offer awaits, so staleness is checked again before building.
			if (edit != _deskEdit || vm != TemplateSettings) return;
		}
		ScheduleDeskPlateBuild();
	}

	/// <summary>
	/// Keeps the total size and the module size consistent when the sizing mode switches. With a
	/// 25-module code, a quiet zone of 4 and a total of 33, switching to module gives 33 / (25 +
	/// 2·4) = 1. Switching back multiplies again.
	/// </summary>
	private void ConvertDeskPlateQrSize(IReadOnlyDictionary<string, TemplateParameterValue> values, Dictionary<string, TemplateParameterValue> updates)
	{
		bool module = DeskPlateParameterResolver.E(values, "qrSizeMode") == "module";
		int quiet = (int)DeskPlateParameterResolver.N(values, "qrQuietZone");
		foreach (string prefix in new[] { "qrFront", "qrBack" })
		{
			string face = prefix == "qrFront" ? "front" : "back";
			int? code = null;
			// The last built code's size is reused only if that face still reads its size from
			// this prefix; otherwise the payload is encoded again.
			if (_deskResult?.QrCodes.TryGetValue(face, out TemplateQrCodeSnapshot snapshot) == true
				&& DeskPlateParameterResolver.QrFace(values, face).SizePrefix == prefix) code = snapshot.Size;
			else
			{
				try
				{
					DeskPlateQrFace qr = DeskPlateParameterResolver.QrFace(values, face);
					if (qr.SizePrefix == prefix) code = DeskPlateQrEncoder.Encode(DeskPlateParameterResolver.Payload(qr), qr.Type, DeskPlateParameterResolver.E(values, "qrErrorCorrection")).Size;
				}
				catch (Exception x) when (x is ArgumentException or InvalidOperationException) { }
			}
			// A face whose code could not be sized, for example because encoding failed, is left
			// unchanged.
			if (code is not int modules) continue;
			if (module) updates[prefix + "Module"] = new TemplateNumberValue(DeskPlateParameterResolver.N(values, prefix + "Total") / (modules + 2 * quiet));
			else updates[prefix + "Total"] = new TemplateNumberValue(DeskPlateParameterResolver.N(values, prefix + "Module") * (modules + 2 * quiet));
		}
	}

	private async Task ApplyDeskPlateLinkChangeAsync(string field, Dictionary<string, TemplateParameterValue> values, Dictionary<string, TemplateParameterValue> updates)
	{
		bool qr = field == "qrLink";
		string mode = DeskPlateParameterResolver.E(values, field);
		string initialized = qr ? "qrBackInitialized" : "backInitialized";
		// qrLink acts on "separate" or "samecode", and faceMode acts only on "separate"; every
		// other mode leaves the fields as they are.
		bool trigger = qr ? mode is "separate" or "samecode" : mode == "separate";
		if (!trigger) return;
		// A separate QR back copies the content and size; "samecode" shares the code and copies
		// only the caption fields; faceMode copies the text, layout and pattern.
		string[] copy = qr
			? mode == "separate" ? new[] { "Type", "Text", "Ssid", "Security", "Password", "Hidden", "Title", "SubOn", "Subtitle", "Total", "Module" } : new[] { "Title", "SubOn", "Subtitle" }
			: new[] { "Title", "SubOn", "Subtitle", "Layout", "Pattern" };
		string from = qr ? "qrFront" : "front";
		string to = qr ? "qrBack" : "back";
		// A back side that was never initialized is copied without asking; otherwise it is copied
		// only when the user picks "init", and "restore" keeps the existing back values.
		bool init = !((TemplateBooleanValue)values[initialized]).Value;
		if (!init) init = await AskDeskPlateChangeAsync(() => DeskPlateDialog.AskAsync(CadTexts["Template.Host.Unlink.Title"], CadTexts["Template.Host.Unlink.Body"], "restore", CadTexts["Template.Host.Unlink.Restore"], [("init", CadTexts["Template.Host.Unlink.Init"], "soft")])) == "init";
		if (init)
		{
			// For example, qrFrontTitle is copied into qrBackTitle.
			foreach (string name in copy) updates[to + name] = values[from + name];
			updates[initialized] = new TemplateBooleanValue(true);
		}
		// The editor moves to the back face even when nothing was copied.
		_deskFace = "back";
	}

	private void DeskPlateDraftChanged(object? sender, (string Path, bool IsDraft, string Reason) draft)
	{
		if (_deskUpdating || _deskEdit is not { } edit) return;
		// A new draft error cancels the pending delayed build and clears the building indicator;
		// clearing an error resolves it and then either restores the committed result or schedules
		// a build.
		if (draft.IsDraft)
		{
			edit.ChangeDraft(draft.Path, draft.Reason);
			_deskDelay?.Cancel();
			if (_deskPanel is { } target) target.IsBuilding = false;
		}
		else if (edit.DraftErrors.ContainsKey(draft.Path))
		{
			edit.ResolveDraft(draft.Path);
			if (!RestoreCommittedIfUnchanged(edit, DeskPlateValues(), edit.Committed?.Parameters)) ScheduleDeskPlateBuild();
		}
		UpdateDeskPlateEligibility();
	}

	private void DeskPlateEditEnded(object? sender, EventArgs args)
	{
		if (_deskEdit is not { } edit) return;
		// When an edit ends with no draft errors and the state is Draft or Stale, a rebuild starts
		// without being awaited.
		if (edit.DraftErrors.Count == 0 && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
			_ = RebuildDeskPlateAsync();
		edit.EndEdit();
	}

	private void DeskPlateGraphicSelected(object? sender, (string Field, string Value) selection)
	{
	}

	private void DeskPlateMainFontSelected(object? sender, DesktopTemplateFontFace face)
	{
		if (_deskUpdating || TemplateSettings is not { } vm) return;
		_deskMainFace = face;
		RememberTemplateFont(face);
		// A new sub face is picked only when the family changes, so a sub face in the same family
		// is kept.
		if (_deskSubFace?.Family != face.Family) _deskSubFace = DefaultSubFace(vm.Fields["fontMain"].FontCatalog!, face);
		RefreshDeskPlateFontFields(vm);
		DeskPlateFieldChanged(this, "fontMain");
	}

	private void DeskPlateSubFaceSelected(object? sender, DesktopTemplateFontFace face)
	{
		if (_deskUpdating) return;
		_deskSubFace = face;
		DeskPlateFieldChanged(this, "fontSub");
	}

	/// <summary>
	/// Upright faces sort first, since false orders before true, then faces by weight distance from
	/// 400. OrderBy is stable, so a tie between 300 and 500 keeps catalog order. The main face is
	/// used when the family has no other match.
	/// </summary>
	private static DesktopTemplateFontFace DefaultSubFace(IReadOnlyList<DesktopTemplateFontFace> catalog, DesktopTemplateFontFace main)
		=> catalog.Where(f => f.Family == main.Family).OrderBy(f => f.Slant != 0).ThenBy(f => Math.Abs(f.Weight - 400)).FirstOrDefault() ?? main;
}
