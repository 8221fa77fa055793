/*
 * Runs the door-sign template editor inside the CAD editor view model. It also holds helpers for
 * the device-stand pose, stand translucency in the viewport, and direct edits. New signs and
 * existing instances both enter StartDoorSignCoreAsync. Panel field changes go through
 * DoorSignFieldChanged to an async handler, which may ask for confirmation, writes dependent
 * values back through SetDoorSignValues and schedules a build. The _doorUpdating flag silences
 * change events while values are written in code. After each await, handlers compare the captured
 * edit session and settings panel with the current ones and stop if either was replaced.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Item id of the first output of the instance last loaded by ReloadDoorSignFrom.
    /// </summary>
    private Guid _doorItemId;
    /// <summary>
    /// Resolved font faces; set to null when a reload changes the fonts, then filled again by
    /// RestoreDoorSignFontsAsync.
    /// </summary>
    private DesktopTemplateFontFace? _doorMainFace;
    private DesktopTemplateFontFace? _doorSubFace;
    /// <summary>
    /// Pending build candidate, ticket and blocking reason; a reload clears all three.
    /// </summary>
    private CadDocument? _doorCandidate;
    private TemplateBuildTicket? _doorTicket;
    private string? _doorBlocked;

    internal static (double Angle, double X, double Y, string Translation) DeviceStandInsertPose(DeviceStandJoint joint, int percent)
    {
        return DeviceStandParameterResolver.InsertPose(joint, percent);
    }

    private static Matrix4x4 DeviceStandPoseMatrix(DeviceStandJoint joint, (double Angle, double X, double Y, string Translation) pose)
    {
        // The pose is sampled at the origin and the two unit points, so the matrix rows are the
        // mapped axes minus the mapped origin, with the origin as the translation row. If
        // PosePoint maps (0,0), (1,0) and (0,1) to (5,2), (6,2) and (5,3), the rows are (0,1,0,0),
        // (0,0,1,0) and translation (0,5,2). The 2D pose acts on the Y and Z axes, and X stays
        // unchanged.
        var origin = DeviceStandParameterResolver.PosePoint(joint, new(0, 0), pose.Angle, pose.X, pose.Y);
        var xAxis = DeviceStandParameterResolver.PosePoint(joint, new(1, 0), pose.Angle, pose.X, pose.Y);
        var yAxis = DeviceStandParameterResolver.PosePoint(joint, new(0, 1), pose.Angle, pose.X, pose.Y);
        return new(
            1, 0, 0, 0,
            0, (float)(xAxis.X - origin.X), (float)(xAxis.Y - origin.Y), 0,
            0, (float)(yAxis.X - origin.X), (float)(yAxis.Y - origin.Y), 0,
            0, (float)origin.X, (float)origin.Y, 1);
    }

    private ModelWorkspaceSnapshot ApplyDeviceStandObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        // Outside a device-stand edit the snapshot is passed through unchanged.
        if (_standEdit is null) return snapshot;
        var transforms = DeviceStandObservationTransforms(document);
        // IsInteractionPreview is reset so the transformed snapshot is shown as a settled state
        // rather than a drag preview.
        if (transforms.Count > 0)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms) with { IsInteractionPreview = false };
        if (!_standTranslucent) return snapshot;
        // Objects belong to the stand when their item id is one of the stand's item ids.
        var members = _standItemIds.Values.ToHashSet();
        var objects = document.Objects.Where(o => o.ItemId is { } id && members.Contains(id)).Select(o => o.Id).ToHashSet();
        if (objects.Count == 0) return snapshot;
        // Preview triangles refer to objects by their position in snapshot.Objects, not by id, so
        // positions are collected alongside the ids.
        var indices = snapshot.Objects.Select((o, i) => (o.Id, i)).Where(p => objects.Contains(p.Id)).Select(p => p.i).ToHashSet();
        return snapshot with
        {
            RenderMeshes = [.. snapshot.RenderMeshes.Select(m => objects.Contains(m.ObjectId) ? m with { Opacity = .4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m)],
            PreviewTriangles = [.. snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex) ? t with { Opacity = .4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t)]
        };
    }

    private static ViewportDimensionGroupOption[] DimensionGroups(string provider, params (string Id, string TextKey)[] spec)
    {
        // The cache key holds the language code, so a language switch builds new labels. For a key
        // already cached, the stored array is returned and the given spec is not read.
        var texts = UiTexts;
        return DimensionGroupCache.GetOrAdd((texts.LanguageCode, provider),
            _ => spec.Select(entry => new ViewportDimensionGroupOption(entry.Id, texts[entry.TextKey])).ToArray());
    }

    private async Task ApplyDirectEditAndRefreshAsync(IReadOnlyList<CadOperation> operations, IReadOnlyList<Guid> targets, bool simple, CancellationToken cancellationToken, ModelWorkspaceSnapshot? rollbackSnapshot = null)
    {
        // The document reference is captured so a failure can tell whether the session already
        // swapped in a new document.
        var source = _session.Document;
        var previousSnapshot = rollbackSnapshot ?? PreviewSnapshot;
        IsBusy = true;
        try
        {
            if (simple) await _session.ApplySimpleOperationsAsync(operations, targets, cancellationToken);
            else await _session.ApplyDirectOperationsAsync(operations, targets, cancellationToken);
        }
        catch
        {
            // The previous preview is restored only if the document was not replaced before the
            // failure.
            if (ReferenceEquals(source, _session.Document)) PreviewSnapshot = previousSnapshot;
            RefreshObjectTree();
            try
            {
                // Display failures during this refresh are swallowed, so the rethrow below reports
                // the original operation error.
                await RefreshPreviewAsync(CancellationToken.None, false);
            }
            catch (Exception error) when (IsDirectEditDisplayFailure(error))
            {
            }
            throw;
        }
        RefreshObjectTree();
        try
        {
            await RefreshPreviewAsync(CancellationToken.None, false);
            // Operations are already applied here, so a later preview failure only changes the
            // status text and does not roll anything back.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Display.Ready"), false);
        }
        catch (Exception error) when (IsDirectEditDisplayFailure(error))
        {
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource("Cad.Status.PropertiesAppliedPreviewFailed", GetCadFailureDetail(error)),
                false);
        }
    }

    private static bool IsDirectEditDisplayFailure(Exception error)
    {
        // Exception types treated as display failures: the edit stands, and only the preview is
        // reported as failed.
        return error is IOException
            or InvalidDataException
            or InvalidOperationException
            or ArgumentException
            or TimeoutException
            or OperationCanceledException;
    }

    public bool IsDoorSignOpen => _doorEdit is not null;
    public Guid? DoorSignInstanceId => _doorEdit?.InstanceId;

    public Task StartDoorSignAsync(string preset, string? purpose = null, CancellationToken token = default)
    {
        // Purpose values override the preset's values, then example texts are localized; no
        // instance and no tab are passed.
        var initial = DoorSignTemplateDefinition.CreatePreset(preset);
        if (purpose is not null)
        {
            foreach (var (id, value) in DoorSignTemplateDefinition.PurposeStart(purpose))
                initial[id] = value;
        }
        return StartDoorSignCoreAsync(TemplateExampleText.Localize(initial, TemplateExampleText.DoorSignTextIds), null, null, token);
    }

    public Task EditDoorSignAsync(CadPartSetTemplateInstance instance, string? tab = null, CancellationToken token = default)
        => StartDoorSignCoreAsync(null, instance, tab, token);

    private void SelectDoorSignTab(string? tab)
    {
        var panel = TemplateSettings;
        if (panel is null) return;
        panel.RefreshLayout();
        // Falls back to the "shape" tab, then to the first visible tab. First throws if no tab is
        // visible.
        panel.SelectedTab = panel.VisibleTabs.FirstOrDefault(t => t.Id == (tab ?? "shape")) ?? panel.VisibleTabs.First();
        RefreshDoorSignPanel();
    }

    /// <summary>
    /// Returns an empty string when the panel is missing or the field's value is not an enum.
    /// </summary>
    private string DoorValue(string id) => _doorPanel?.Fields[id].Parameter.ToContractValue() is TemplateEnumValue value ? value.Value : "";
    private Dictionary<string, TemplateParameterValue> DoorSignValues() => _doorPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);

    private void SetDoorSignValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // While the flag is set, DoorSignFieldChanged and DoorSignDraftChanged ignore the change
        // events these assignments raise.
        _doorUpdating = true;
        try
        {
            foreach (var (id, value) in values)
            {
                // Ids the panel does not have are skipped.
                if (!_doorPanel!.Fields.TryGetValue(id, out var field)) continue;
                var row = field.Parameter;
                switch (value)
                {
                    // Each property is assigned only when its value differs, so unchanged fields
                    // raise no notifications.
                    case TemplateNumberValue n: if (row.NumericValue != n.Value) row.NumericValue = n.Value; break;
                    case TemplateTextValue t when row.TextValue != t.Value: row.TextValue = t.Value; break;
                    case TemplateEnumValue e when row.SelectedOption != e.Value: row.SelectedOption = e.Value; break;
                    case TemplateBooleanValue b: if (row.BooleanValue != b.Value) row.BooleanValue = b.Value; break;
                }
            }
        }
        finally { _doorUpdating = false; }
        // Runs after the flag is cleared, so resolution sees every written value at once.
        _doorPanel!.RefreshResolution();
    }

    private void DoorSignFieldChanged(object? sender, string field)
    {
        if (_doorUpdating || _doorEdit is null || TemplateSettings is null) return;
        // Fire-and-forget; the handler catches the expected exception types itself.
        _ = HandleDoorSignFieldChangedAsync(field);
    }

    private async Task HandleDoorSignFieldChangedAsync(string field)
    {
        try { await HandleDoorSignFieldCoreAsync(field); }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            // UI の非同期境界で未観測の例外にしない: 確定結果は変えず、この編集だけを失敗状態にする。
            TemplateSettings?.SetFailureStatus(error);
        }
    }

    public void RevertDoorSignToCommitted()
    {
        // Does nothing when nothing is committed or the panel is closed.
        if (_doorEdit?.Committed is not { } committed || _doorPanel is null) return;
        ReloadDoorSignFrom(committed, "Template.Host.DraftDiscarded");
    }

    private void ReloadDoorSignFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_doorEdit is null || _doorPanel is not { } panel) return;
        // A pending delayed build is cancelled so it cannot overwrite the reloaded state.
        _doorDelay?.Cancel();
        _doorEdit.Invalidate();
        // The font comparison must happen before SetDoorSignValues overwrites the panel values.
        var fontChanged = !SameDoorSignFonts(DoorSignValues(), instance.Parameters);
        SetDoorSignValues(instance.Parameters);
        _doorUpdating = true;
        try
        {
            // Keys are copied with ToArray because ResolveDraft changes DraftErrors during the
            // loop.
            foreach (var id in _doorEdit.DraftErrors.Keys.ToArray())
            {
                _doorEdit.ResolveDraft(id);
                panel.NotifyDraft(id, false, null);
            }
        }
        finally { _doorUpdating = false; }
        // A build is started with the instance's own fingerprint, and its ticket is accepted with
        // checks passed. The session therefore holds the instance as both current result and
        // committed state without rebuilding.
        var ticket = _doorEdit.BeginBuild(instance.InputFingerprint).Ticket;
        _doorEdit.TryAccept(ticket, instance, checksPassed: true,
            new TemplateResultCapabilities(true, true));
        _doorEdit.ConfirmCommitted(instance);
        _doorResult = instance;
        _doorResultVersion = instance.ResultVersion;
        _doorSavedOutlines = instance.TextOutlines;
        _doorSavedPatterns = instance.Patterns;
        // Outputs must contain at least one entry here.
        _doorItemId = instance.Outputs[0].ItemId;
        _doorCandidate = null;
        _doorTicket = null;
        _doorBlocked = null;
        // When the back face cannot be edited, the active face is forced to the front.
        if (!DoorSignParameterResolver.IsBackEditable(instance.Parameters)) _doorFace = "front";
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        ClearDoorSignGeometryErrors(panel);
        if (fontChanged)
        {
            _doorMainFace = null;
            _doorSubFace = null;
            RefreshDoorSignFontFields(panel);
            // Faces are restored in the background; RestoreDoorSignFontsAsync drops the result if
            // the edit moved on.
            _ = RestoreDoorSignFontsAsync(_doorEdit, instance);
        }
        UpdateDoorSignEligibility();
        RefreshDoorSignPanel();
        RefreshViewportDimensions();
    }

    private static bool SameDoorSignFonts(IReadOnlyDictionary<string, TemplateParameterValue> left, IReadOnlyDictionary<string, TemplateParameterValue> right)
        => DoorSignParameterResolver.T(left, "fontMain") == DoorSignParameterResolver.T(right, "fontMain")
            && DoorSignParameterResolver.T(left, "fontSub") == DoorSignParameterResolver.T(right, "fontSub");

    /// <summary>フォント解決の遅延完了が ReloadDoorSignFrom の同期更新を上書きしないよう、同一編集の画面に戻ったときだけ表示値を適用する。</summary>
    private async Task RestoreDoorSignFontsAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, CadPartSetTemplateInstance instance)
    {
        var (mainFace, subFace) = await ResolveDoorSignFontsAsync(instance, instance.Parameters, CancellationToken.None);
        // The result is applied only if the same session is still open, no faces were set
        // meanwhile, and the panel's fonts still match the instance.
        if (!ReferenceEquals(edit, _doorEdit) || _doorPanel is not { } panel
            || _doorMainFace is not null || _doorSubFace is not null
            || !SameDoorSignFonts(DoorSignValues(), instance.Parameters)) return;
        _doorMainFace = mainFace;
        _doorSubFace = subFace;
        RefreshDoorSignFontFields(panel);
        UpdateDoorSignEligibility();
    }

    private string? DoorSignReadinessReason(Guid instanceId)
    {
        // Null means nothing blocks: no session is open, a different instance is asked about, or
        // the session can already output.
        if (_doorEdit is not { } edit || edit.InstanceId != instanceId || edit.CanOutput) return null;
        return CadTexts.Format("Template.Host.NotReadyReason", _doorName);
    }

    private async Task<bool> ConfirmDoorSignDraftBeforeHistoryAsync(bool undo)
    {
        // The prompt appears only when an applied session cannot output and has a committed
        // result; otherwise history proceeds.
        if (_doorEdit is not { IsApplied: true, CanOutput: false } edit || edit.Committed is not { } committed || _doorPanel is null) return true;
        var choice = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.DoorSign", _doorName, committed.ResultVersion, undo);
        // Only a discard answer lets undo or redo go on, and only if the same session is still
        // open after the dialog.
        if ((choice != "discard-undo" && choice != "discard-redo") || !ReferenceEquals(edit, _doorEdit)) return false;
        RevertDoorSignToCommitted();
        return true;
    }

    private async Task HandleDoorSignFieldCoreAsync(string field)
    {
        if (_doorUpdating || _doorEdit is not { } edit || TemplateSettings is not { } vm) return;
        // Awaited confirmations may let the user close or reopen the editor, so this check runs
        // after each await.
        bool Stale() => !ReferenceEquals(edit, _doorEdit) || !ReferenceEquals(vm, TemplateSettings);
        var before = DoorSignValues();
        // With no committed instance, the last result's parameters serve as the restore point.
        var committed = edit.Committed?.Parameters ?? _doorResult?.Parameters;
        _doorLastFieldGroup = DoorSignFieldGroup(field);
        // Clears any draft state recorded for the field before its new value is processed.
        edit.ChangeDraft(field, null);
        edit.ResolveDraft(field);
        var updates = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        switch (field)
        {
            case "purpose":
                // When the change is refused, the committed value goes back into the field, unless
                // the editor has moved on.
                if (!await ApplyDoorSignPurposeAsync(before, committed, updates)) { if (Stale()) return; RestoreDoorSignField("purpose", committed); return; }
                break;
            case "mount":
                if (!await ConfirmDoorSignStructureAsync(committed, before))
                {
                    if (Stale()) return;
                    RestoreDoorSignField("mount", committed);
                    return;
                }
                break;
            case "faceMode":
                if (!await ApplyDoorSignFaceModeAsync(before, committed, updates))
                {
                    if (Stale()) return;
                    RestoreDoorSignField("faceMode", committed);
                    return;
                }
                break;
            case "holeMode":
                if (!await ApplyDoorSignHoleModeAsync(before, committed, updates))
                {
                    if (Stale()) return;
                    RestoreDoorSignField("holeMode", committed);
                    return;
                }
                break;
            case "sizeMode":
                // Size-mode and shape changes need no confirmation; they only add dependent
                // updates.
                ConvertDoorSignSizeMode(before, updates);
                break;
            case "shape":
                RememberDoorSignShape(before, committed, updates);
                break;
            case "frontPattern":
            // Pattern fields need no dependent updates, only the rebuild below.
            case "backPattern":
                break;
        }
        if (Stale()) return;
        if (updates.Count > 0) SetDoorSignValues(updates);
        // A change may leave the back face not editable, so the active face falls back to the
        // front.
        if (!DoorSignParameterResolver.IsBackEditable(DoorSignValues())) _doorFace = "front";
        ScheduleDoorSignBuild();
    }

    private void RestoreDoorSignField(string field, IReadOnlyDictionary<string, TemplateParameterValue>? committed)
    {
        if (_doorEdit is not { } edit) return;
        // Without a committed state the definition's default is used; Single throws unless exactly
        // one parameter has this id.
        var value = committed?[field] ?? DoorSignTemplateDefinition.Definition.Parameters.Single(p => p.Id == field).DefaultValue;
        SetDoorSignValues(new Dictionary<string, TemplateParameterValue> { [field] = value });
        edit.ResolveDraft(field);
        ScheduleDoorSignBuild();
    }

    /// <summary>
    /// Maps a field to the panel group it belongs to; any field not listed falls into "shape",
    /// while "frontDepth", for example, maps to "thickness".
    /// </summary>
    private static string DoorSignFieldGroup(string field) => field switch
    {
        "holeCount" or "cordPitch" or "holeMode" or "cordType" or "cordDrop" or "knobHole" or "ringWall" or "holeDiameter"
        or "cordDiameter" or "pitchX" or "pitchY" or "holeMargin" or "earOverlap" or "autoMarginX" or "autoMarginY"
        or "ringOverlap" or "knobSection" or "earWall" or "neckMin" or "mount" => "mount",
        "decoTopOn" or "decoTopWidth" or "decoSideOn" or "decoRelief" or "decoTopHeight" or "decoSideWidth" => "deco",
        "thickness" or "backRaise" or "backDepth" or "borderHeight" or "backRelief" or "frontRaise" or "frontDepth"
        or "frontRelief" or "frontPatternRaise" or "backPatternRaise" => "thickness",
        _ => "shape",
    };

    private void DoorSignDraftChanged(object? sender, (string Id, bool Valid, string? Text) draft)
    {
        if (_doorUpdating || _doorEdit is not { } edit) return;
        // For a valid draft the text is recorded, and any pending build is cancelled and its busy
        // flag cleared, so no build runs on the half-typed value.
        if (draft.Valid) { edit.ChangeDraft(draft.Id, draft.Text); _doorDelay?.Cancel(); if (_doorPanel is not null) _doorPanel.IsBuilding = false; }
        else if (edit.DraftErrors.ContainsKey(draft.Id))
        {
            // The field's draft error is cleared; a build is scheduled unless
            // RestoreCommittedIfUnchanged returns true.
            edit.ResolveDraft(draft.Id);
            if (!RestoreCommittedIfUnchanged(edit, DoorSignValues(), edit.Committed?.Parameters)) ScheduleDoorSignBuild();
        }
        // Output eligibility is recomputed after every draft event, including ones that changed
        // nothing.
        UpdateDoorSignEligibility();
    }
}
