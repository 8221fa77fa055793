/*
 * Supports re-editing a design item that was produced by a built-in template, and places, frames
 * and focuses template previews. A selected item's recorded template source is matched against the
 * built-in catalog, and BeginTemplateReedit builds a context from the restored parameters and the
 * item's objects in the formal document. A new part set gets a free placement offset once, and
 * that offset is folded into its stored fingerprint. Framing a new preview sets the camera and
 * remembers the instance, so FocusPendingPreviewInstance can focus its objects after the scheduled
 * refresh. Result blocks in the template settings view are held between evaluations and cleared
 * when a new session starts.
 */
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Last instance framed, so repeated calls for the same instance do not reset the camera again.
    /// </summary>
    Guid? _cameraFramedInstance;
    /// <summary>
    /// Set by FrameNewTemplatePreview and read once, then cleared, by FocusPendingPreviewInstance.
    /// </summary>
    Guid? _focusPreviewInstanceAfterRefresh;

    public bool IsTemplateObservation => IsTemplateSettingsOpen || IsTemplatePreviewActive;

    public CadDesignTemplateSource? SelectedItemTemplateSource => IsSingleDesignItemSelected && SelectedDesignItemId is { } id ? _session.FindItemTemplateSource(id) : null;

    /// <summary>
    /// True only outside template settings, template preview and the assembly editor, and only when
    /// the selected item's record still resolves to a re-editable definition.
    /// </summary>
    public bool CanEditTemplateParameters => !IsTemplateSettingsOpen && !IsTemplatePreviewActive && !IsAssemblyEditor && SelectedItemTemplateSource is not null
         && ResolveTemplateReeditDefinition(SelectedItemTemplateSource) is not null;

    /// <summary>
    /// Returns null when no catalog entry has the record's catalog key, when the entry is the
    /// nameplate template, when generator id, generator version or parameter schema version differ
    /// from the record, or when the codec does not support recorded re-edit.
    /// </summary>
    static ParametricTemplateDefinition? ResolveTemplateReeditDefinition(CadDesignTemplateSource record)
    {
        var definition = CadBuiltInTemplateProvider.Templates.FirstOrDefault(item => item.CatalogKey == record.CatalogKey);
        // [R16] Template-origin nameplate parameters stay on the existing text-edit flow.
        return definition is null || definition.Id == NameplateTemplateDefinition.Definition.Id || definition.GeneratorId != record.GeneratorId
            || definition.GeneratorVersion != record.GeneratorVersion || definition.ParameterSchemaVersion != record.ParameterSchemaVersion
            || !TemplateParameterRecordCodec.SupportsRecordedReedit(definition)
            ? null
            : definition;
    }

    /// <summary>
    /// Builds one sentence naming each draft field's place, joined with the list separator; a blank
    /// draft value is reported as not committed, otherwise its draft issue text is trimmed and
    /// used.
    /// </summary>
    string TemplateDraftCauses(TemplateSettingsViewModel vm,
        IEnumerable<KeyValuePair<string, string>> drafts)
        => string.Join(CadTexts["Template.Host.ListSeparator"], drafts.Select(e => CadTexts.Format("Template.Host.OutputBlock.FieldCause",
            TemplateFieldPlace(vm, e.Key),
            string.IsNullOrWhiteSpace(e.Value)
                ? CadTexts["Template.Host.InputNotCommitted"]
                : TemplateTrimSentence(TemplateIssueText(vm, "Draft", e.Value))))) + CadTexts["Template.Host.SentenceEnd"];

    CadPartSetTemplateInstance PlaceNewPartSet(CadPartSetTemplateInstance result, CadDocument? candidate)
    {
        // I4 frozen instance & L10 same-frame guarantee: [R4] Generation never moves existing items;
        // any free offset is computed here, once, and [R12] persisted with the instance. On a fresh
        // scene the offset is zero and this is a pure pass-through.
        var offset = _session.FindFreePlacementOffset(candidate, [.. result.Outputs.Select(o => o.ItemId)], 8);
        if (offset == CadVector3.Zero)
        {
            return result;
        }

        // Origin is an input of the fingerprint, so the fingerprint is recomputed with the shifted
        // origin rather than kept from the unshifted result.
        var origin = result.Origin + offset;
        return result with
        {
            Origin = origin,
            InputFingerprint = CadPartSetTemplateInstance.ComputeInputFingerprint(
                result.TemplateId, result.Parameters, result.TextOutlines, result.Patterns, result.QrCodes,
                [.. result.Outputs.Select(o => (o.Role, o.ItemId))], origin, result.LayoutPolicyVersion),
        };
    }

    /// <summary>
    /// Null means the selected item can stay where it is: nothing is selected, the first selected
    /// object has no item id, or no offset is needed; candidate must not be null.
    /// </summary>
    CadVector3? FreeNameplatePlacement(CadDocument? candidate)
    {
        var selected = candidate!.Objects.FirstOrDefault(o => candidate.SelectedObjectIds.Contains(o.Id));
        if (selected?.ItemId is not { } itemId) return null;
        var offset = _session.FindFreePlacementOffset(candidate, [itemId], 8);
        // For a position of (10, 0, 0) and an offset of (0, 20, 0), the result is (10, 20, 0).
        return offset == CadVector3.Zero ? null : selected.Transform.Position + offset;
    }

    void FrameNewTemplatePreview(Guid instanceId)
    {
        if (_cameraFramedInstance == instanceId) return;
        _cameraFramedInstance = instanceId;
        // The view direction is halfway between -Y and +Z, about (0, -0.707, 0.707) after
        // normalizing, with Z as up.
        DeskPlateViewRequested?.Invoke(this, new TemplateFaceView(Vector3.Normalize(new(0, -1, 1)), Vector3.UnitZ));
        _focusPreviewInstanceAfterRefresh = instanceId;
        // Focus waits for the refresh, because PreviewObjectsOf only returns ids that already
        // exist in the preview document.
        SchedulePreviewRefresh(true);
    }

    void FocusPendingPreviewInstance()
    {
        if (_focusPreviewInstanceAfterRefresh is not { } instanceId) return;
        _focusPreviewInstanceAfterRefresh = null;
        var objects = PreviewObjectsOf(instanceId);
        // With no objects found, the whole preview is fitted instead.
        if (objects.Count > 0) ViewportFocusRequested?.Invoke(this, new ViewportFocusRequest(null, objects));
        else PreviewCameraFitRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A single-template node gives one id keyed "template_" plus its node id, and a part set node
    /// gives one id per output role; ids missing from the preview document are dropped.
    /// </summary>
    internal IReadOnlyList<Guid> PreviewObjectsOf(Guid instanceId)
    {
        var document = _session.PreviewDocument;
        if (document.Procedural?.Program is not { } program) return [];
        var ids = new List<Guid>();
        foreach (var node in program.Nodes)
        {
            if (node.Template?.InstanceId == instanceId)
                ids.Add(CadProceduralGraph.ObjectId(program.Id, node.Id, $"template_{node.Id}"));
            if (node.PartSetTemplate is { } setResult && setResult.InstanceId == instanceId)
                ids.AddRange(setResult.Outputs.Select(o => CadProceduralGraph.ObjectId(program.Id, node.Id,
                    CadProceduralEvaluator.PartSetReference(node.Id, o.Role))));
        }

        return ids.Where(id => document.Objects.Any(o => o.Id == id)).ToArray();
    }

    IReadOnlySet<Guid> NewPartSetPreviewMembers()
    {
        // Takes the first edit that is not null, in this field order.
        var edit = _deskEdit ?? _doorEdit ?? _labelEdit ?? _boxEdit ?? _trayEdit ?? _penEdit ?? _lidEdit ?? _standEdit ?? _clipEdit ?? _windEdit
            ?? _hphEdit ?? _sdhEdit ?? _srkEdit ?? _tbrEdit ?? _bgcEdit ?? _lhkEdit ?? _kplEdit ?? _tcapEdit ?? _shwEdit ?? _pltEdit ?? _plnEdit
            ?? _pclEdit ?? _ffgEdit ?? _pfrEdit ?? _hpdEdit ?? _pcoEdit ?? _plqEdit ?? _ccsEdit ?? _hstEdit ?? _stcEdit ?? _emtEdit ?? _nkrEdit
            ?? _bmkEdit ?? _brhEdit ?? _bshEdit ?? _sclEdit;
        // An empty set when there is no edit, the edit is applied, or no preview is active.
        if (edit is null || edit.IsApplied || !IsTemplatePreviewActive) return new HashSet<Guid>();

        return CadDesignSession.LocatePartSets(_session.PreviewDocument)
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance.Outputs
            .Select(o => o.ItemId).ToHashSet() ?? new HashSet<Guid>();
    }

    public CadTemplateReeditContext? ActiveTemplateReedit { get; private set; }

    /// <summary>
    /// The checks run in this order, and each failure shows a status and returns null without
    /// touching ActiveTemplateReedit; the first two failures show the same no-record message.
    /// </summary>
    public CadTemplateReeditContext? BeginTemplateReedit()
    {
        if (SelectedItemTemplateSource is not { } record)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.TemplateReeditBlocked", DesktopDisplayMessage.Resource("Cad.Status.TemplateReeditNoRecord")), false);
            return null;
        }
        if (ResolveTemplateReeditDefinition(record) is not { } definition)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.TemplateReeditBlocked", DesktopDisplayMessage.Resource("Cad.Status.TemplateReeditNoRecord")), false);
            return null;
        }
        if (!CanModifyFormalDocument)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.ResolvePreviewFirst"), false);
            return null;
        }
        if (_session.GetTemplateReeditBlockReason(record) is { } reason)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.TemplateReeditBlocked", DesktopDisplayMessage.Raw(reason)), false);
            return null;
        }

        // Keeps only the record's objects still present in the formal document, without
        // duplicates.
        var ids = _session.Document.Objects
            .Where(o => record.ObjectIds.Contains(o.Id))
            .Select(o => o.Id).Distinct().ToArray();
        ActiveTemplateReedit = new CadTemplateReeditContext(
            record,
            definition,
            TemplateParameterRecordCodec.Restore(definition, record.Parameters),
            ids);
        OnPropertyChanged(nameof(ActiveTemplateReedit));
        return ActiveTemplateReedit;
    }

    // The same preview as PreviewDesignTemplateReeditAsync (CadEditorViewModel.DesignTemplatePreview.cs), under the name the
    // main window calls.
    public Task PreviewTemplateReeditAsync(
        DesignTemplateDefinition template,
        IReadOnlyDictionary<string, TemplateParameterValue> parameters,
        CancellationToken cancellationToken = default)
        => PreviewDesignTemplateReeditAsync(template, parameters, cancellationToken);

    public void ClearTemplateReedit()
    {
        // Already cleared, so no change notification is raised.
        if (ActiveTemplateReedit is null) return;
        ActiveTemplateReedit = null;
        OnPropertyChanged(nameof(ActiveTemplateReedit));
    }

    /// <summary>
    /// Both properties are computed, so their change notifications must be raised here.
    /// </summary>
    void NotifyTemplateReeditProperties()
    {
        OnPropertyChanged(nameof(SelectedItemTemplateSource));
        OnPropertyChanged(nameof(CanEditTemplateParameters));
    }

    static readonly string[] TemplateResultBlockIds =
        ["deskplate.validation", "deskplate.generation", "deskplate.result"];

    /// <summary>
    /// For each result block, puts the previous-result text in its status, and rebuilds every
    /// enabled action with a null second argument and an empty last one, keeping label, automation
    /// id and tone.
    /// </summary>
    void HoldTemplateResultBlocks(TemplateSettingsViewModel vm)
    {
        // Re-evaluating in a tab that was visited earlier must not leak a previous result (L5/L6).
        var held = CadTexts["Template.Host.Block.PreviousResult"];
        foreach (var id in TemplateResultBlockIds)
        {
            // Searches the groups of all tabs and uses the first match; when the block is not a
            // DeskPlateBlockViewModel, its status is still set below.
            if (vm.Tabs.SelectMany(t => t.Groups).FirstOrDefault(g => g.BlockId == id)?.Block is DeskPlateBlockViewModel block)
            {
                // [T15] An execution block's only forward step must visibly hold its disabled state,
                // while its last full action set stays.
                if (block.Actions.Any(a => a.IsEnabled))
                    block.Actions = [.. block.Actions.Select(a => a.IsEnabled
                        ? new DeskPlateAction(a.Label, null, a.AutomationId, a.Tone, "")
                        : a)];
            }

            vm.SetBlockStatus(id, held);
        }

        // Warnings/errors stay displayed while actions are disabled; clearing them would hide the very
        // causes that make the execution step unavailable.
    }

    /// <summary>
    /// Clears only the status text of the three blocks; their actions are left as they are.
    /// </summary>
    static void ReleaseTemplateResultBlocks(TemplateSettingsViewModel vm)
    {
        // Entering a new editing session must not show the previous session's result as current.
        foreach (var id in TemplateResultBlockIds) vm.SetBlockStatus(id, "");
    }

}
