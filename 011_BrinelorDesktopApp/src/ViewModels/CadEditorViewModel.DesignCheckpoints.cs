/*
 * Keeps the CAD editor's bound view state in step with the editing session, and drives design
 * checkpoints, design parameters and desk-plate template editing. Commands validate their input,
 * call the session (`_session`), then either rebuild the archive summary or raise a broad round of
 * change notifications, even when the call failed. The design parameter list is a cached
 * observable collection keyed by document instance and language, and it is reconciled in place
 * rather than rebuilt. Desk-plate helpers read and write the settings panel's fields, and a
 * `_deskUpdating` flag keeps programmatic writes from re-entering the field-changed handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Raises change notifications for nearly every bindable property whose value can follow from
    /// document, selection, tool or template state, and tells the commands to re-query their
    /// can-execute state. Commands call it after a mutation, so the whole UI re-reads state in one
    /// pass.
    /// </summary>
    private void NotifyStateProperties()
    {
        NotifyOperationsParametersChanged();
        OnPropertyChanged(nameof(CanOpenDesignDsl));
        OnPropertyChanged(nameof(CanApplyDesignDsl));
        OnPropertyChanged(nameof(DesignParameters));
        OnPropertyChanged(nameof(HasDesignParameters));
        OnPropertyChanged(nameof(UsesSimpleDirectEditing));
        OnPropertyChanged(nameof(InspectorActionKey));
        OnPropertyChanged(nameof(InspectorActionLabel));
        OnPropertyChanged(nameof(ProjectTitle));
        OnPropertyChanged(nameof(EditorTitle));
        OnPropertyChanged(nameof(EditorTitle));
        OnPropertyChanged(nameof(EditorSubtitle));
        OnPropertyChanged(nameof(ProjectPathText));
        OnPropertyChanged(nameof(ProjectPath));
        OnPropertyChanged(nameof(RequiresDesktopMigration));
        OnPropertyChanged(nameof(IsDirty));
        NotifyNapkinRingBatchBadge();
        NotifyBookmarkBatchBadge();
        OnPropertyChanged(nameof(ObjectSummary));
        OnPropertyChanged(nameof(ObjectTreeSummary));
        OnPropertyChanged(nameof(TemplateContextName));
        OnPropertyChanged(nameof(TemplateContextRole));
        OnPropertyChanged(nameof(IsTemplateContextActive));
        OnPropertyChanged(nameof(TemplatePreviewBannerText));
        OnPropertyChanged(nameof(IsAnyPreviewActive));
        OnPropertyChanged(nameof(IsNativeDraftActive));
        NotifyManualCommandState();
        OnPropertyChanged(nameof(CanModifyFormalDocument));
        OnPropertyChanged(nameof(CanAddOrdinaryShape));
        // Commands do not watch property changes on their own, so their can-execute state has to
        // be re-queried explicitly alongside the property notifications.
        SyncReferenceToSlicingTargetCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanEditDesignItemGeometry));
        OnPropertyChanged(nameof(IsSimpleReadOnly));
        OnPropertyChanged(nameof(ReadOnlyProjectTitle));
        OnPropertyChanged(nameof(ReadOnlyProjectMessage));
        OnPropertyChanged(nameof(CanRequestSimpleConversion));
        OnPropertyChanged(nameof(CanSelectActiveDocument));
        OnPropertyChanged(nameof(CanSwitchEditorMode));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanExportMobileProject));
        OnPropertyChanged(nameof(CanExportMobileSourceProject));
        OnPropertyChanged(nameof(MobileSourceCopyMenuText));
        OnPropertyChanged(nameof(CanCopyCadSelection));
        OnPropertyChanged(nameof(CanPasteCadSelection));
        NotifyCadClipboardState();
        DeleteCadObjectCommand.NotifyCanExecuteChanged();
        SelectAllCadObjectsCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanConvertSimpleMode));
        OnPropertyChanged(nameof(CanEditActiveDocument));
        OnPropertyChanged(nameof(CanEditAssembly));
        OnPropertyChanged(nameof(CanEditAssemblyValues));
        OnPropertyChanged(nameof(CanRegisterAssembly));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanOutputAssemblyPart));
        OnPropertyChanged(nameof(AssemblyOutputCardHint));
        OnPropertyChanged(nameof(CanArrangeSelection));
        OnPropertyChanged(nameof(SelectionCount));
        OnPropertyChanged(nameof(IsSelectionEmpty));
        OnPropertyChanged(nameof(SimpleSelectionComposition));
        OnPropertyChanged(nameof(HasSimpleLooseHoles));
        OnPropertyChanged(nameof(SimpleLooseHoleCount));
        OnPropertyChanged(nameof(SimpleObjectRoleHint));
        OnPropertyChanged(nameof(IsSimpleHoleOnlyGroup));
        OnPropertyChanged(nameof(SelectedSimpleRole));
        OnPropertyChanged(nameof(SelectedObjectIds));
        OnPropertyChanged(nameof(NumericSelectionKey));
        OnPropertyChanged(nameof(IsSingleSelection));
        OnPropertyChanged(nameof(IsSelectedAppearanceMesh));
        OnPropertyChanged(nameof(IsMultiSelection));
        OnPropertyChanged(nameof(SelectionSummaryText));
        OnPropertyChanged(nameof(BooleanPrimaryText));
        OnPropertyChanged(nameof(BooleanCuttersText));
        OnPropertyChanged(nameof(BooleanOperationDescription));
        OnPropertyChanged(nameof(ActiveGroup));
        OnPropertyChanged(nameof(HasActiveGroup));
        NotifySimpleGroupTransformProperties();
        OnPropertyChanged(nameof(CanGroupSelection));
        OnPropertyChanged(nameof(CanUngroupSelection));
        OnPropertyChanged(nameof(GroupLockActionText));
        OnPropertyChanged(nameof(MeasurementText));
        OnPropertyChanged(nameof(CanEditSelection));
        OnPropertyChanged(nameof(CanTransformSelection));
        OnPropertyChanged(nameof(CanScaleSelectionAlongWorldAxes));
        OnPropertyChanged(nameof(CanApplyBoolean));
        OnPropertyChanged(nameof(CanEditSelected));
        NotifyExactSelection();
        OnPropertyChanged(nameof(CanToggleSelectedLock));
        OnPropertyChanged(nameof(CanToggleSelectedVisibility));
        OnPropertyChanged(nameof(LockActionText));
        OnPropertyChanged(nameof(VisibilityActionText));
        OnPropertyChanged(nameof(IsTextSelected));
        OnPropertyChanged(nameof(HasPrimitiveParameters));
        OnPropertyChanged(nameof(CanSaveCustomShape));
        OnPropertyChanged(nameof(HasSelectedCustomShape));
        OnPropertyChanged(nameof(IsInspectorVisible));
        OnPropertyChanged(nameof(IsSelectToolActive));
        OnPropertyChanged(nameof(IsMoveToolActive));
        OnPropertyChanged(nameof(IsRotateToolActive));
        OnPropertyChanged(nameof(IsScaleToolActive));
        OnPropertyChanged(nameof(IsWorkplaneToolActive));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(IsTemplatePreviewActive));
        OnPropertyChanged(nameof(IsTemplateObservation));
        OnPropertyChanged(nameof(CanChooseTemplateInsertMode));
        OnPropertyChanged(nameof(CanResolveTemplatePreview));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(CanCancelTemplatePreview));
    }

    /// <summary>
    /// Writes the three array-centre components one at a time, so each coordinate raises its own
    /// property change.
    /// </summary>
    private void SetArrayCenter(CadVector3 center)
    {
        ArrayCenterX = center.X;
        ArrayCenterY = center.Y;
        ArrayCenterZ = center.Z;
    }

    /// <summary>
    /// The "0.##" format rounds to at most two decimals and drops trailing zeros, and it uses the
    /// current culture's separator. For example, (1.234, 5, 0) becomes "X 1.23 / Y 5 / Z 0".
    /// </summary>
    private static string FormatVector(CadVector3 value) =>
        $"X {value.X:0.##} / Y {value.Y:0.##} / Z {value.Z:0.##}";

    /// <summary>
    /// Turns a requested size into a uniform scale of the original, so proportions are kept. The
    /// axis whose requested-to-original ratio is furthest from 1 decides the scale. For example,
    /// original (10, 20, 40) and requested (10, 30, 40) give ratios 1, 1.5 and 1, so Y wins and the
    /// result is (15, 30, 60).
    /// </summary>
    private static CadVector3 ResolveAspectLockedSize(CadVector3 original, CadVector3 requested)
    {
        // A zero or negative original dimension would make the ratios divide by zero or flip sign,
        // so the requested size is passed through unchanged.
        if (original.X <= 0 || original.Y <= 0 || original.Z <= 0)
        {
            return requested;
        }

        double[] originalValues = [original.X, original.Y, original.Z];
        double[] requestedValues = [requested.X, requested.Y, requested.Z];
        // OrderByDescending is a stable sort, so when two axes deviate equally the lower index
        // wins, in the order X, then Y, then Z.
        int dominantAxis = Enumerable.Range(0, 3)
            .OrderByDescending(index => Math.Abs((requestedValues[index] / originalValues[index]) - 1))
            .First();
        double scale = requestedValues[dominantAxis] / originalValues[dominantAxis];
        // The floor is the largest of step/dimension over the three axes, which is the scale at
        // which the smallest original axis reaches Stencil2DBridgeWidthStep. Clamping to it keeps
        // every axis at or above that step.
        double minimumScale = Math.Max(
            Stencil2DBridgeWidthStep / original.X,
            Math.Max(
                Stencil2DBridgeWidthStep / original.Y,
                Stencil2DBridgeWidthStep / original.Z));
        scale = Math.Max(scale, minimumScale);
        return new CadVector3(original.X * scale, original.Y * scale, original.Z * scale);
    }

    /// <summary>
    /// Falls back to an empty array when the document has no design data. This property raises no
    /// change of its own, so OpenDesignArchiveAsync announces it after each refresh.
    /// </summary>
    public IReadOnlyList<CadDesignCheckpoint> DesignCheckpoints =>
        _session.Document.DesignData?.Checkpoints
        ?? Array.Empty<CadDesignCheckpoint>();

    [RelayCommand]
    private async Task CaptureDesignCheckpointAsync()
    {
        // Does nothing when the active document is not editable; the command stays bound either
        // way.
        if (!CanEditActiveDocument)
        {
            return;
        }

        try
        {
            // The checkpoint label is the local time, formatted with the invariant culture so the
            // digits and separators do not depend on the user's locale.
            await _session.CaptureDesignCheckpointAsync(DateTime.Now.ToString(
                "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture));
            // Reopening the archive rebuilds the summary text and re-announces DesignCheckpoints,
            // so the new checkpoint shows up at once.
            await OpenDesignArchiveAsync();
        }
        catch (Exception exception)
            when (exception is InvalidOperationException
                or InvalidDataException
                or IOException)
        {
            // Only these three exception types are shown, as text in the archive panel; any other
            // exception propagates out of the command.
            DesignArchiveText = exception.Message;
        }
    }

    [RelayCommand]
    private async Task RestoreDesignCheckpointAsync(string? id)
    {
        // A null id comes from a binding with no checkpoint behind it and is ignored.
        if (id is null || !CanEditActiveDocument)
        {
            return;
        }
        try
        {
            // On success the archive is rebuilt so the text reflects the restored state; the error
            // handling below mirrors capture.
            await _session.RestoreDesignCheckpointAsync(id);
            await OpenDesignArchiveAsync();
        }
        catch (Exception exception)
            when (exception is InvalidOperationException
                or InvalidDataException
                or IOException)
        {
            DesignArchiveText = exception.Message;
        }
    }

    [RelayCommand]
    private async Task OpenDesignArchiveAsync()
    {
        // The snapshot is taken on the calling thread before Task.Run, so the summary is built off
        // the UI thread from state that cannot change underneath it.
        CadProjectSnapshot snapshot = _session.CreateProjectSnapshot();
        string text = await Task.Run(
            () => CadDesignArchiveSummary.Create(
                snapshot,
                key => CadTexts[key]));
        DesignArchiveText = text;
        // Setting the text before the open flag means the panel has its content ready when it
        // becomes visible.
        IsDesignArchiveOpen = true;
        OnPropertyChanged(nameof(DesignCheckpoints));
    }

    [RelayCommand]
    private void CloseDesignArchive()
    {
        IsDesignArchiveOpen = false;
    }

    /// <summary>
    /// The getter is a cached reconciler. When the document instance and the UI language both match
    /// the last call, it returns the same collection untouched. Otherwise it syncs the existing
    /// items against freshly resolved cards, so bound item objects survive refreshes.
    /// </summary>
    public IReadOnlyList<CadFeatureParameterItem> DesignParameters
    {
        get
        {
            string language = CadTexts.LanguageCode;
            if (ReferenceEquals(_designParameterDocument, _session.Document)
                && language == _designParameterCulture)
            {
                return _designParameters;
            }

            _designParameterCulture = language;
            // Only a different project id counts as a new document. A new document instance of the
            // same project keeps its items and the recorded source values. When no document was
            // cached yet, the null-conditional yields null, which differs from any non-null
            // project id.
            bool documentChanged =
                _designParameterDocument?.ProjectId != _session.Document.ProjectId;
            _designParameterDocument = _session.Document;
            IReadOnlyList<CadDesignParameterCard> cards = ResolveDesignParameterCards();
            if (documentChanged)
            {
                _designParameters.Clear();
                _designParameterSourceValues.Clear();
            }
            // Reorders the list in place. For example, with cached [A, B, C] and cards [B, D]: B
            // is moved from index 1 to 0, giving [B, A, C]; D is inserted at 1, giving [B, D, A,
            // C]; the trailing trim then leaves [B, D].
            for (int index = 0; index < cards.Count; index++)
            {
                CadDesignParameterCard card = cards[index];
                CadFeatureParameterItem? parameter = _designParameters.FirstOrDefault(
                    item => item.Definition == card.Definition);
                if (parameter is null)
                {
                    // A new item starts at the card's editable value, or 0 when there is none. It
                    // gets a no-op change callback, because edits are committed through
                    // SetDesignParameterAsync instead.
                    parameter = new CadFeatureParameterItem(
                        card.Definition,
                        card.EditableValue ?? 0,
                        () => { },
                        "Design.Common.Parameter.");
                    _designParameters.Insert(index, parameter);
                }
                else if (_designParameters.IndexOf(parameter) != index)
                {
                    _designParameters.Move(_designParameters.IndexOf(parameter), index);
                }

                // The card value is pushed into the item only when its id is new or its value
                // differs from the one last recorded for that id. Refreshes with an unchanged
                // source therefore leave the item's current value alone.
                if (!_designParameterSourceValues.TryGetValue(
                        card.Definition.Id,
                        out double? previousSource)
                    || previousSource != card.EditableValue)
                {
                    parameter.UpdateSourceValue(card.EditableValue ?? 0);
                }

                _designParameterSourceValues[card.Definition.Id] =
                    card.EditableValue;
                // An explicit reason key from the card wins. Without one, a writable card is
                // enabled (null), and a non-writable card gets the generic parameter-operation
                // title as its reason.
                parameter.DisabledReason = card.DisabledReason is null
                    ? card.CanWriteValue
                        ? null
                        : CadTexts["Design.ParameterOperation.Title"]
                    : CadTexts[card.DisabledReason];
                parameter.ValueLayers = card.FormatValueLayers(
                    key => CadTexts[key]);
                // A parameter counts as locked when any constraint on it is not explicitly
                // inactive, so an Active of null counts as active. The comparison with true maps
                // missing design data to unlocked.
                bool locked = _session.Document.DesignData?.DesignSemantics
                    .Constraints.Any(constraint =>
                        constraint.Active != false
                        && constraint.ParameterId == card.Definition.Id)
                    == true;
                // Locking needs a source value, and a document without procedural data counts as
                // having no read-only reason.
                parameter.CanChangeConstraint =
                    card.SourceValue.HasValue
                    && _session.Document.Procedural?.ReadOnlyReason == null;
                parameter.ConstraintActionText = CadTexts[
                    locked ? "Cad.Display.Unlock" : "Cad.Display.Lock"];
            }
            // Cards are matched before this step, so any items still beyond the card count are
            // stale and are removed from the end.
            while (_designParameters.Count > cards.Count)
            {
                _designParameters.RemoveAt(_designParameters.Count - 1);
            }
            return _designParameters;
        }
    }

    /// <summary>
    /// Reading Count goes through the DesignParameters getter, so this check can itself trigger a
    /// reconcile.
    /// </summary>
    public bool HasDesignParameters => DesignParameters.Count > 0;

    /// <summary>
    /// Resolves the cards against desktop capabilities. The capabilities are identified by the
    /// "desktop" label and by this assembly's module version id in hyphenated GUID form. Executors
    /// are built without cancellation, because a property getter cannot cancel.
    /// </summary>
    private IReadOnlyList<CadDesignParameterCard> ResolveDesignParameterCards() =>
        CadDesignParameterCard.Resolve(
            _session.Document,
            CadDesignCapabilities.Create(
                "desktop",
                typeof(CadEditorViewModel).Assembly.ManifestModule
                    .ModuleVersionId.ToString("D"),
                DesignParameterExecutors(CancellationToken.None)));

    /// <summary>
    /// Wraps the native geometry worker so the token is captured into the Boolean and Profile
    /// delegates. The Advanced executor is passed through as it is and takes no token from here.
    /// </summary>
    private static CadDesignExecutors DesignParameterExecutors(
        CancellationToken token)
    {
        var native = Brinelor.Desktop.Cad.DesktopCadGeometryWorker.CreateExecutors();
        return new CadDesignExecutors(
            (editor, operation, ids) =>
                native.Boolean(editor, operation, ids, token),
            (definition, name, role, transform) =>
                native.Profile(definition, name, role, transform, token),
            native.Advanced);
    }

    [RelayCommand]
    private void ToggleDesignParameterConstraint(CadFeatureParameterItem? item)
    {
        // Besides editability, the item must belong to the current list and the cached project
        // must still be the session's project, so a stale item left over from another project is
        // ignored.
        if (item is null || !item.CanChangeConstraint || !CanEditActiveDocument
            || _designParameterDocument?.ProjectId
                != _session.Document.ProjectId
            || !_designParameters.Contains(item))
        {
            return;
        }

        try
        {
            CadDocument document = _session.Document;
            // Uses the same locked test as the DesignParameters getter, then asks the record
            // service for the constraint set with that state inverted.
            bool locked = document.DesignData?.DesignSemantics.Constraints
                .Any(constraint =>
                    constraint.Active != false
                    && constraint.ParameterId == item.Definition.Id)
                == true;
            IReadOnlyList<CadDesignConstraint> constraints =
                CadDesignRecordService.ParameterConstraints(
                    document,
                    item.Definition.Id,
                    locked: !locked);
            // The commit baseline is captured from the document as it stood before the constraint
            // change.
            _session.SetDesignConstraints(
                constraints,
                CadCommitBaseline.Capture(document));
            // Reads the value back from the session's current document, not the local variable, so
            // the item reflects whatever the constraint change left in place.
            item.UpdateSourceValue(CadDesignParameterEditor.Read(
                _session.Document,
                item.Definition.Id));
        }
        catch (Exception exception)
            when (exception is InvalidOperationException
                or InvalidDataException
                or ArgumentException)
        {
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed",
                    GetCadFailureDetail(exception)));
        }
        finally
        {
            // Runs even when the change failed or threw an unlisted exception, so the lock text
            // and enabled states are always refreshed.
            NotifyStateProperties();
        }
    }

    [RelayCommand]
    private async Task SetDesignParameterAsync(CadFeatureParameterItem? item)
    {
        // IsEditable is checked here as well, because a disabled item can still invoke the command
        // through its binding.
        if (item is null || !item.IsEditable || !CanEditActiveDocument)
        {
            return;
        }

        // IsBusy covers the whole awaited call and is cleared in finally, so a failure cannot
        // leave the editor stuck busy.
        IsBusy = true;
        try
        {
            var result = await _session.SetDesignParameterAsync(
                item.Definition.Id,
                item.CoreValue);
            // A "masked_by_override" effect status means the value was stored but has no effect,
            // and it gets its own message instead of the plain done message.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                result.EffectStatus == "masked_by_override"
                    ? "Design.ParameterOperation.Masked"
                    : "Design.ParameterOperation.Done"));
        }
        catch (Exception exception)
            when (exception is InvalidOperationException
                or InvalidDataException
                or ArgumentException)
        {
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed",
                    GetCadFailureDetail(exception)));
        }
        finally
        {
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    /// <summary>
    /// The desk-plate editor counts as open exactly while a desk edit session exists.
    /// </summary>
    public bool IsDeskPlateOpen => _deskEdit is not null;
    public Guid? DeskPlateInstanceId => _deskEdit?.InstanceId;

    /// <summary>
    /// Picks the first non-null template edit session in this fixed order. If several are set at
    /// once, the earlier field wins.
    /// </summary>
    private ITemplateEditGate? ActiveTemplateEdit =>
        _nameplateEdit as ITemplateEditGate
        ?? _deskEdit as ITemplateEditGate
        ?? _doorEdit as ITemplateEditGate
        ?? _labelEdit as ITemplateEditGate
        ?? _boxEdit as ITemplateEditGate
        ?? _trayEdit as ITemplateEditGate
        ?? _penEdit as ITemplateEditGate
        ?? _lidEdit as ITemplateEditGate
        ?? _standEdit as ITemplateEditGate
        ?? _clipEdit as ITemplateEditGate
        ?? _windEdit as ITemplateEditGate
        ?? _hphEdit as ITemplateEditGate
        ?? _sdhEdit as ITemplateEditGate
        ?? _srkEdit as ITemplateEditGate
        ?? _tbrEdit as ITemplateEditGate
        ?? _bgcEdit as ITemplateEditGate
        ?? _lhkEdit as ITemplateEditGate
        ?? _kplEdit as ITemplateEditGate
        ?? _tcapEdit as ITemplateEditGate
        ?? _shwEdit as ITemplateEditGate
        ?? _pltEdit as ITemplateEditGate
        ?? _plnEdit as ITemplateEditGate
        ?? _pclEdit as ITemplateEditGate
        ?? _ffgEdit as ITemplateEditGate
        ?? _pfrEdit as ITemplateEditGate
        ?? _hpdEdit as ITemplateEditGate
        ?? _pcoEdit as ITemplateEditGate
        ?? _plqEdit as ITemplateEditGate
        ?? _ccsEdit as ITemplateEditGate
        ?? _hstEdit as ITemplateEditGate
        ?? _stcEdit as ITemplateEditGate
        ?? _emtEdit as ITemplateEditGate
        ?? _nkrEdit as ITemplateEditGate
        ?? _bmkEdit as ITemplateEditGate
        ?? _brhEdit as ITemplateEditGate
        ?? _bshEdit as ITemplateEditGate
        ?? _sclEdit as ITemplateEditGate;

    /// <summary>
    /// Resolves a part set only while a design item is selected; with no selection the result is
    /// null.
    /// </summary>
    public CadPartSetLocation? SelectedPartSet =>
        _selectedDesignItemId is Guid selectedId
            ? _session.FindPartSetByItem(selectedId, true)
            : null;

    /// <summary>
    /// Starting from a preset and editing an existing instance share one core path; each passes
    /// null for the inputs it does not have.
    /// </summary>
    public Task StartDeskPlateAsync(
        string preset,
        CancellationToken token = default) =>
        StartDeskPlateCoreAsync(preset, null, null, token);

    public Task EditDeskPlateAsync(
        CadPartSetTemplateInstance instance,
        string? focusRole,
        CancellationToken token = default) =>
        StartDeskPlateCoreAsync(null, instance, focusRole, token);

    /// <summary>
    /// Maps a role to a settings tab. "panel" goes to "qr" when the use field is "qr" and to
    /// "content" otherwise, "base" goes to "base", and any other role goes to "style".
    /// </summary>
    private void FocusDeskPlateRole(string role)
    {
        var panel = TemplateSettings;
        // Without a settings panel nothing is focused, and the role is not recorded either.
        if (panel is null) return;
        string use = DeskValue("use");
        string tab = role switch
        {
            "panel" => use == "qr" ? "qr" : "content",
            "base" => "base",
            _ => "style",
        };
        // The layout is refreshed first so VisibleTabs is current. If the chosen tab is hidden,
        // the first visible tab is used instead, and First throws if no tab is visible.
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.FirstOrDefault(
            item => item.Id == tab) ?? panel.VisibleTabs.First();
        _deskFocusRole = role;
        RefreshDeskPlatePanel();
    }

    /// <summary>
    /// Returns the field's enum value, or an empty string when the panel is missing or the field
    /// holds a value of another kind.
    /// </summary>
    private string DeskValue(string id) =>
        (_deskPanel?.Fields[id].Parameter.ToContractValue()
            as TorviNia.Core.Templates.TemplateEnumValue)?.Value ?? "";

    /// <summary>
    /// Copies every field's current contract value into a new dictionary with ordinal keys. The
    /// panel must already exist.
    /// </summary>
    private Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>
        DeskPlateValues() => _deskPanel!.Fields.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Parameter.ToContractValue(),
            StringComparer.Ordinal);

    private void SetDeskPlateValues(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>
            values)
    {
        // The flag makes DeskPlateFieldChanged ignore the change events these writes raise, so
        // applying stored values does not start a new update.
        _deskUpdating = true;
        try
        {
            foreach (var (id, value) in values)
            {
                // Ids the panel does not know are skipped, not treated as errors.
                if (!_deskPanel!.Fields.TryGetValue(id, out var field)) continue;
                var parameter = field.Parameter;
                switch (value)
                {
                    case TorviNia.Core.Templates.TemplateNumberValue number:
                        // Each value is assigned only when it differs, which avoids raising change
                        // events for fields that are already right. Integer values also go into
                        // NumericValue.
                        if (parameter.NumericValue != number.Value)
                        {
                            parameter.NumericValue = number.Value;
                        }
                        break;
                    case TorviNia.Core.Templates.TemplateIntegerValue number:
                        if (parameter.NumericValue != number.Value)
                        {
                            parameter.NumericValue = number.Value;
                        }
                        break;
                    case TorviNia.Core.Templates.TemplateTextValue text:
                        if (parameter.TextValue != text.Value)
                        {
                            parameter.TextValue = text.Value;
                        }
                        break;
                    case TorviNia.Core.Templates.TemplateEnumValue choice:
                        if (parameter.SelectedOption != choice.Value)
                        {
                            parameter.SelectedOption = choice.Value;
                        }
                        break;
                    case TorviNia.Core.Templates.TemplateBooleanValue boolean:
                        if (parameter.BooleanValue != boolean.Value)
                        {
                            parameter.BooleanValue = boolean.Value;
                        }
                        break;
                }
            }
        }
        finally
        {
            // The flag is cleared in finally so a throwing setter cannot leave the panel deaf to
            // user edits.
            _deskUpdating = false;
        }
        // Resolution is refreshed once after all writes, not per field. It sits outside finally,
        // so it is skipped when a write throws.
        _deskPanel!.RefreshResolution();
    }

    private void DeskPlateFieldChanged(object? sender, string field)
    {
        // Ignores the event during programmatic writes, when no desk edit is active, or when there
        // is no settings panel.
        if (_deskUpdating || _deskEdit is null || TemplateSettings is null)
        {
            return;
        }

        // The field's group is recorded before the asynchronous handler starts.
        _deskLastFieldGroup = DeskPlateFieldGroup(field);
        // The returned task is discarded, so this handler returns before the update finishes.
        _ = HandleDeskPlateFieldChangedAsync(field);
    }
}
