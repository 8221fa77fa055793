/*
 * Opens, seeds and drives the storage-label template editor, and draws a front figure for a
 * storage box. StartStorageLabelCoreAsync resets the per-session fields, creates the edit session
 * and settings panel, wires panel and font events, then either restores a stored result or builds
 * a new one. Panel edits go from StorageLabelFieldChanged to HandleStorageLabelFieldCoreAsync,
 * which may confirm, convert or revert a value and then calls ScheduleStorageLabelBuild.
 * _labelEdit and _labelPanel mark the open session, and awaited steps compare them by reference to
 * detect a close or replacement. _labelUpdating mutes the change handlers while code writes panel
 * values itself.
 */
using System.Numerics;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>原生建模工作区用的 ViewModel（MVVM）。</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The silhouette is the box rectangle from -W/2..W/2 and 0..Hf, minus an optional notch and
    /// hole. The accent geometry merges the front-area outline, a matching label panel, the joint
    /// slots and the rim outline into one union. Both figures go through FigureGeometry with the
    /// same fLeft and fBottom, so the accent lines up with the silhouette.
    /// </summary>
    private static Geometry FrontFigure(StorageBoxModel model, CadPartSetTemplateInstance? shown, out Geometry accent)
    {
        double w = model.W, h = model.Hf, r = model.R;
        var body = new List<Vector2[]> { BoxRect(-w / 2, 0, w / 2, h) };
        var removed = new List<Vector2[]>();
        // The notch top is h + 1, so the cut passes through the top edge instead of ending on it;
        // with h = 50 and NotchD = 8 it spans z 42..51.
        if (model.Notch) removed.Add(BoxRect(-model.NotchW / 2, h - model.NotchD, model.NotchW / 2, h + 1));
        if (model.Hole) removed.Add(NameplatePlanarGeometry.Ellipse(model.HoleD / 2, model.HoleD / 2, model.HoleX, model.HoleZ));
        // Difference runs only when something is removed; otherwise the single body rectangle is
        // used as is.
        var silhouette = removed.Count > 0 ? NameplatePlanarGeometry.Difference(body, removed) : body.ToArray();
        // Stroke width scales with box width but never drops below 0.4: w = 80 gives 0.5, while w
        // = 40 gives 0.25, which is raised to 0.4.
        double stroke = Math.Max(0.4, w / 160);
        var joints = new List<Vector2[]>();
        var (fxL, fxR, fzB, fzT) = model.FrontArea;
        // The front area is outlined only when it has positive width and height; a collapsed or
        // inverted area adds nothing.
        if (fxR > fxL && fzT > fzB)
            joints.AddRange(Outline(new[] { BoxRect(fxL, fzB, fxR, fzT) }, stroke));
        // 标签正面面板：与当前箱体同宽时，以矩形标记纳入强调几何。
        if (shown?.Measurements != null && shown.Measurements.ContainsKey("label.u0")
            && StorageBoxParameterResolver.Evaluate(shown.Parameters).W == w)
            joints.Add(BoxRect(shown.Measurements["label.u0"], shown.Measurements["label.v0"],
                shown.Measurements["label.u1"], shown.Measurements["label.v1"]));
        // Each joint becomes a slot Td wide, centred on the joint, rising from Tb to 96% of the
        // front height.
        foreach (var j in model.FrontJoints) joints.Add(BoxRect(j.Center - model.Td / 2, model.Tb, j.Center + model.Td / 2, h * 0.96));
        // The rim band is inset by R on both sides and outlined with a thinner stroke, 0.6 of the
        // base stroke.
        if (model.Rim) joints.AddRange(Outline(new[] { BoxRect(-w / 2 + r, h - model.RimH, w / 2 - r, h) }, stroke * 0.6));
        double fLeft = -w / 2 - 1, fBottom = h + 1;
        // With no accent pieces, an empty set is passed instead of calling Union.
        accent = FigureGeometry(joints.Count > 0 ? NameplatePlanarGeometry.Union(joints) : Array.Empty<Vector2[]>(), fLeft, fBottom);
        return FigureGeometry(silhouette, fLeft, fBottom);
    }

    /// <summary>
    /// The editor counts as open exactly while an edit session exists.
    /// </summary>
    public bool IsStorageLabelOpen => _labelEdit != null;
    public Guid? StorageLabelInstanceId => _labelEdit?.InstanceId;
    public string? StorageLabelFocusRole => _labelFocusRole;
    public DoorSignImportEditorViewModel? StorageLabelImportEditor => _labelImportEditor;

    /// <summary>
    /// A new label starts from the named preset with localized example text, and has no existing
    /// instance and no focus role.
    /// </summary>
    public Task StartStorageLabelAsync(string preset, CancellationToken token = default)
        => StartStorageLabelCoreAsync(
            TemplateExampleText.Localize(StorageLabelTemplateDefinition.CreatePreset(preset), TemplateExampleText.StorageLabelTextIds), null, null, token);

    // Each open of the label editor gets the next generation (the _boxGeneration form).
    private long _labelGeneration;

    /// <summary>
    /// Editing passes no initial values; they come from the instance's own parameters.
    /// </summary>
    public Task EditStorageLabelAsync(CadPartSetTemplateInstance instance, string? role = null, CancellationToken token = default)
        => StartStorageLabelCoreAsync(null, instance, role, token);

    private async Task StartStorageLabelCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        string? role,
        CancellationToken token)
    {
        // Only a block reason containing the read-only marker stops the open; other block reasons
        // do not prevent editing.
        if (existing != null
            && _session.GetPartSetBlockReason(existing.InstanceId) is { } readOnlyReason
            && readOnlyReason.Contains("只读", StringComparison.Ordinal))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(readOnlyReason, "B-LOCKED-MEMBER")), false);
            return;
        }
        // Reopening the instance already being edited only moves focus and the tab; the session
        // and panel are kept.
        if (_labelEdit != null && _labelPanel != null && existing?.InstanceId == _labelEdit.InstanceId)
        {
            FocusStorageLabelRole(role, true);
            return;
        }
        // If the active template refuses to be left, nothing is changed and no editor opens.
        if (!await LeaveActiveTemplateAsync(CadTexts[existing == null
            ? "Template.Host.Target.NewStorageLabel"
            : "Template.Host.Target.EditStorageLabel"])) return;
        // 装配工作区中先切换到单一构件集模式；无法切换或切换未完成时不打开。
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy",
                    CadTexts["Template.Title.StorageLabel"]), false);
                return;
            }
            // The switch to the single-set mode may not finish at once; if the editor is still in
            // assembly mode afterwards, opening is abandoned.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor) return;
        }
        // An existing instance has later-added parameters filled with defaults; a new one uses the
        // given values or the "F04-A" preset.
        var values = existing == null
            ? initial ?? StorageLabelTemplateDefinition.CreatePreset("F04-A")
            : StorageLabelTemplateDefinition.WithLaterDefaults(existing.Parameters);
        // Clears state from any earlier session so old blocks, notes, failures, outlines and
        // patterns do not carry over.
        _labelBlocked = null;
        _labelNote = null;
        _labelFailure = null;
        ResetPatternEditorState(_labelImportEditor);
        _labelOutlineCache.Clear();
        _labelSavedOutlines = existing?.TextOutlines ?? new Dictionary<string, TemplateTextOutline>();
        _labelSavedPatterns = existing?.Patterns ?? new Dictionary<string, TemplateVectorRegion>();
        _labelName = existing?.SuiteName ?? _session.NextPartSetName(CadTexts["Template.DefaultName.StorageLabel"]);
        _labelOrigin = existing?.Origin ?? _session.PlatformOrigin;
        // A new label starts at result version 1.
        _labelResultVersion = existing?.ResultVersion ?? 1;
        _labelItemIds.Clear();
        // 重建保留每个成员的 ItemId。
        foreach (var output in existing?.Outputs ?? [])
            _labelItemIds[output.Role] = output.ItemId;
        // The focus role is the requested role if the current values offer it, otherwise the
        // content role, otherwise the first role.
        _labelFocusRole = role is not null && StorageLabelParameterResolver.Roles(values).Contains(role)
            ? role
            : StorageLabelParameterResolver.ContentRole(values) ?? StorageLabelParameterResolver.Roles(values)[0];
        // An existing instance keeps its InstanceId; a new one gets a fresh Guid.
        _labelEdit = new TemplateEditSession<CadPartSetTemplateInstance>(_session.Document.ProjectId, ++_labelGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        // Only new labels register an automatic name, tied to the default name text.
        if (existing == null)
            _session.RegisterAutomaticTemplateName(_labelEdit.InstanceId, _labelName,
                CadTexts["Template.DefaultName.StorageLabel"]);
        _labelObservedDocument = _session.Document;
        _labelResult = existing;
        var panel = new TemplateSettingsViewModel(
            StorageLabelTemplateDefinition.Definition,
            StorageLabelSettingsPresentation.Definition,
            values,
            StorageLabelParameterResolver.Resolve)
        {
            Title = CadTexts["Template.Title.StorageLabel"],
            IsApplied = existing != null,
            RebuildCommand = new AsyncRelayCommand(() => RebuildStorageLabelAsync()),
            ApplyCommand = new RelayCommand(ApplyStorageLabel),
            // 关闭不一定撤销构件；未应用草稿单独保留显式维护操作。
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardStorageLabelDraft),
            CancelCommand = new RelayCommand(CloseStorageLabel),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishStorageLabelAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // Continuing to edit bumps the finish-request counter and hides the discard
                // prompt.
                _labelFinishRequest++;
                if (TemplateSettings is { } t) t.ShowDiscardDraft = false;
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateStorageLabelAsync),
            CorrectCommand = new RelayCommand<string>(CorrectStorageLabel),
        };
        // The panel is published before the awaits below, which compare TemplateSettings against
        // it to detect a close or replacement.
        TemplateSettings = panel;
        _labelPanel = panel;
        // Output is allowed when no template edit is active; otherwise the active edit decides.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        FillStorageLabelChoices(panel);
        panel.FieldChanged += StorageLabelFieldChanged;
        panel.DraftChanged += StorageLabelDraftChanged;
        panel.EditEnded += StorageLabelEditEnded;
        var fMain = panel.Fields["fontMain"];
        var fSub = panel.Fields["fontSub"];
        fMain.FontSelected += StorageLabelMainFontSelected;
        fSub.FaceSelected += StorageLabelSubFaceSelected;
        // The font catalog belongs to the main font field and is loaded before any faces are
        // resolved.
        fMain.FontCatalog = await _nameplateFonts.GetCatalogAsync(token);
        // 字体目录加载期间面板可能已被关闭或替换。
        if (!ReferenceEquals(TemplateSettings, panel)) return;
        (_labelMainFace, _labelSubFace) = await ResolveStorageLabelFontsAsync(existing, values, token);
        // 异步字体查询可能越过关闭/替换；旧工作副本不得改写面板。
        if (!ReferenceEquals(TemplateSettings, panel)) return;
        // Font fields are refreshed only after both faces are resolved and the panel is known to
        // still be current.
        RefreshStorageLabelFontFields(panel);
        FocusStorageLabelRole(role, true);
        OnPropertyChanged(nameof(IsStorageLabelOpen));
        // A stored instance is accepted as the result of a build ticket with its own fingerprint
        // and confirmed as committed, so opening it triggers no rebuild.
        if (existing != null)
        {
            var (ticket, _) = _labelEdit.BeginBuild(existing.InputFingerprint);
            // Text output counts as available when a main face was found or the instance has no
            // text outlines.
            _labelEdit.TryAccept(ticket, existing, true,
                new TemplateResultCapabilities(_labelMainFace != null || existing.TextOutlines.Count == 0, true));
            _labelEdit.ConfirmCommitted(existing);
            // A missing-font notice takes the place of the restored message.
            var fontStatus = MissingFontStatus(existing);
            if (fontStatus != null) panel.SetLocalizedStatus(fontStatus);
            else panel.SetStatusResource("Template.Host.Restored", existing.SuiteName,
                existing.ResultVersion);
            RefreshStorageLabelPanel();
            UpdateStorageLabelEligibility();
        }
        else
        {
            // A new label has no stored result, so a build runs at once.
            await RebuildStorageLabelAsync();
        }
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Subtitle outlines are checked against the sub face and all other outlines against the main
    /// face. Missing families are listed once each. The text is returned as a function so it is
    /// formatted when shown, and null means no font is missing.
    /// </summary>
    private Func<string>? MissingFontStatus(CadPartSetTemplateInstance instance)
    {
        var missing = instance.TextOutlines.Where(p => (p.Key == "subtitle" ? _labelSubFace : _labelMainFace) == null)
            .Select(p => p.Value.Font.Family).Distinct().ToArray();
        if (missing.Length == 0) return null;
        // Structure "S03" names the insert role in the message; any other structure names the
        // label role.
        string roleKey = StorageLabelParameterResolver.Structure(instance.Parameters) == "S03"
            ? "StorageLabel.Role.Insert" : "StorageLabel.Role.Label";
        return () => CadTexts.Format("StorageLabel.Host.FontMissingStatus",
            string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], missing), CadTexts[roleKey]);
    }

    /// <summary>
    /// The role is resolved against the current panel values: the requested role, then the previous
    /// focus, then the content role, then the first role. This keeps the focus valid after the role
    /// set changes.
    /// </summary>
    private void FocusStorageLabelRole(string? role, bool switchTab)
    {
        var panel = _labelPanel;
        if (panel == null) return;
        var roles = StorageLabelParameterResolver.Roles(StorageLabelValues());
        _labelFocusRole = role is not null && roles.Contains(role) ? role
            : _labelFocusRole is { } focus && roles.Contains(focus) ? focus
            : StorageLabelParameterResolver.ContentRole(StorageLabelValues()) ?? roles[0];
        panel.RefreshLayout();
        // A holder focus selects the "fit" tab, otherwise a null role selects "shape" and any
        // given role selects "text". If that tab is not visible, the first visible tab is used.
        if (switchTab)
            panel.SelectedTab = panel.VisibleTabs.FirstOrDefault(t =>
                t.Id == (_labelFocusRole == "holder" ? "fit" : role == null ? "shape" : "text"))
                ?? panel.VisibleTabs.First();
        RefreshStorageLabelPanel();
    }

    /// <summary>
    /// Takes a snapshot of every panel field as a contract value with ordinal keys; a panel must be
    /// open.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> StorageLabelValues()
        => _labelPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);

    /// <summary>
    /// Returns an empty string when no panel is open or the field does not hold an enum value.
    /// </summary>
    private string LabelValue(string id)
        => (_labelPanel?.Fields[id].Parameter.ToContractValue() as TemplateEnumValue)?.Value ?? "";

    /// <summary>
    /// _labelUpdating mutes the field and draft handlers, so these writes do not echo back as user
    /// edits. Only values that differ are written, and ids the panel lacks are skipped. The flag is
    /// cleared in finally even if a setter throws, and resolution is refreshed once after all
    /// writes.
    /// </summary>
    private void SetStorageLabelValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        _labelUpdating = true;
        try
        {
            foreach (var (id, value) in values)
            {
                if (!_labelPanel!.Fields.TryGetValue(id, out var field)) continue;
                var parameter = field.Parameter;
                switch (value)
                {
                    case TemplateNumberValue number when parameter.NumericValue != number.Value:
                        parameter.NumericValue = number.Value;
                        break;
                    case TemplateTextValue text when parameter.TextValue != text.Value:
                        parameter.TextValue = text.Value;
                        break;
                    case TemplateEnumValue option when parameter.SelectedOption != option.Value:
                        parameter.SelectedOption = option.Value;
                        break;
                    case TemplateBooleanValue boolean when parameter.BooleanValue != boolean.Value:
                        parameter.BooleanValue = boolean.Value;
                        break;
                }
            }
        }
        finally { _labelUpdating = false; }
        _labelPanel!.RefreshResolution();
    }

    /// <summary>
    /// Runs the async handler without awaiting it; its failures are handled inside
    /// HandleStorageLabelFieldChangedAsync.
    /// </summary>
    private void StorageLabelFieldChanged(object? sender, string field)
    {
        if (_labelUpdating || _labelEdit == null || _labelPanel == null) return;
        _ = HandleStorageLabelFieldChangedAsync(field);
    }

    private async Task HandleStorageLabelFieldChangedAsync(string field)
    {
        // Only these exception types become a panel failure status; any other exception ends the
        // discarded task.
        try { await HandleStorageLabelFieldCoreAsync(field); }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException
            or ArgumentException or NotSupportedException)
        {
            _labelPanel?.SetFailureStatus(exception);
        }
    }

    private async Task HandleStorageLabelFieldCoreAsync(string field)
    {
        if (_labelUpdating || _labelEdit is not { } edit || _labelPanel is not { } panel) return;
        // True once the session or panel has been replaced, for example during an awaited
        // confirmation.
        bool Cancelled() => !ReferenceEquals(_labelEdit, edit) || !ReferenceEquals(_labelPanel, panel);
        var values = StorageLabelValues();
        // Falls back to the last result's parameters when nothing has been committed yet; both can
        // be null for a new label.
        var committed = edit.Committed?.Parameters ?? _labelResult?.Parameters;
        _labelLastFieldGroup = StorageLabelFieldGroup(field);
        edit.ChangeDraft(field, null);  // 即使本次转换被取消，字段已是用户选择边界
        edit.ResolveDraft(field);
        // Structure and insert-mode changes end the current edit, because they can change which
        // members exist.
        if (field is "structure" or "insertMode") edit.EndEdit();
        var updates = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        switch (field)
        {
            // Structure and insert-mode changes need the user to confirm the member changes. If
            // that confirmation, or the gap-mode step, is refused, the field is reset to its
            // committed value unless the session was replaced meanwhile.
            case "structure":
                if (!await ConfirmStorageLabelMembersAsync(committed, values, CadTexts["DoorSign.Rules.Structure"]))
                { if (!Cancelled()) RestoreStorageLabelField(field, committed); return; }
                break;
            case "insertMode":
                if (!await ConfirmStorageLabelMembersAsync(committed, values,
                    TemplateUiText.Resolve(TemplateUiText.FieldKey("Design.StorageLabel", "insertMode"), CadTexts["StorageLabel.Host.InsertMode"])))
                { if (!Cancelled()) RestoreStorageLabelField(field, committed); return; }
                break;
            case "gapMode":
                if (!await ApplyStorageLabelGapModeAsync(values, updates))
                { if (!Cancelled()) RestoreStorageLabelField(field, committed); return; }
                break;
            case "sizeMode":
                ConvertStorageLabelSizeMode(values, updates);
                break;
        }
        // Conversion updates are applied only if the same session is still open after the awaits.
        if (Cancelled()) return;
        if (updates.Count > 0) SetStorageLabelValues(updates);
        // The role set can differ after these changes, so focus is resolved again without
        // switching tabs.
        if (field is "structure" or "insertMode") FocusStorageLabelRole(_labelFocusRole, false);
        ScheduleStorageLabelBuild();
    }

    private void RestoreStorageLabelField(string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? committed)
    {
        if (_labelEdit == null) return;
        // Uses the committed value, or the definition default when nothing is committed, and then
        // rebuilds from it.
        var value = committed?[field] ?? StorageLabelTemplateDefinition.Definition.Parameters
            .Single(p => p.Id == field).DefaultValue;
        SetStorageLabelValues(new Dictionary<string, TemplateParameterValue> { [field] = value });
        _labelEdit.ResolveDraft(field);
        ScheduleStorageLabelBuild();
    }

    /// <summary>
    /// Sorts a field into the "thickness" or "fit" group, and anything unlisted into "main"; for
    /// example "hookGap" maps to "fit" and "fontMain" to "main".
    /// </summary>
    private static string StorageLabelFieldGroup(string field) => field switch
    {
        "thickness" or "backPlate" or "relief" or "insertThickness" or "paperThickness" or "lipThickness" => "thickness",
        "holePitch" or "clearance" or "hookDepth" or "hookWidth" or "holePosition" or "holeDiameter"
            or "topClearance" or "holeMargin" or "bottomWall" or "notchWidth" or "notchDepth"
            or "insertMode" or "sideClearance" or "edgeThickness" or "hookClearance" or "lipWidth"
            or "sideWall" or "hookWall" or "stopLip" or "gapMode" or "hookGap" => "fit",
        _ => "main",
    };

    private void StorageLabelDraftChanged(object? sender, (string Field, bool IsDraft, string? Reason) draft)
    {
        if (_labelUpdating || _labelEdit == null) return;
        // Entering a draft records the reason, cancels any pending delayed build and clears the
        // building flag, so no build runs on an invalid value.
        if (draft.IsDraft)
        {
            _labelEdit.ChangeDraft(draft.Field, draft.Reason);
            _labelDelay?.Cancel();
            if (_labelPanel != null) _labelPanel.IsBuilding = false;
        }
        else if (_labelEdit.DraftErrors.ContainsKey(draft.Field))
        {
            _labelEdit.ResolveDraft(draft.Field);
            var committed = _labelEdit.Committed is { } part
                ? StorageLabelTemplateDefinition.WithLaterDefaults(part.Parameters) : null;
            if (!RestoreCommittedIfUnchanged(_labelEdit, StorageLabelValues(), committed))
                ScheduleStorageLabelBuild();
        }
        UpdateStorageLabelEligibility();
    }

    private void StorageLabelEditEnded(object? sender, EventArgs args)
    {
        var edit = _labelEdit;
        if (edit == null) return;
        // A rebuild starts only when no draft errors remain and the state is Draft or Stale; the
        // edit is ended either way.
        if (edit.DraftErrors.Count == 0 && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
            _ = RebuildStorageLabelAsync();
        edit.EndEdit();
    }

    private void StorageLabelMainFontSelected(object? sender, DesktopTemplateFontFace face)
    {
        if (_labelUpdating || _labelPanel is not { } panel) return;
        _labelMainFace = face;
        RememberTemplateFont(face);
        // Choosing a main face from another family replaces the sub face with that family's
        // default from the catalog.
        if (_labelSubFace?.Family != face.Family) _labelSubFace = DefaultSubFace(panel.Fields["fontMain"].FontCatalog, face);
        RefreshStorageLabelFontFields(panel);
        // The choice then follows the normal field-change path under the "fontMain" id.
        StorageLabelFieldChanged(this, "fontMain");
    }

    private void StorageLabelSubFaceSelected(object? sender, DesktopTemplateFontFace face)
    {
        // Unlike the main-font handler, this does not check for an open panel;
        // StorageLabelFieldChanged performs that guard.
        if (_labelUpdating) return;
        _labelSubFace = face;
        StorageLabelFieldChanged(this, "fontSub");
    }
}
