using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.ShimWedge;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private (ShimWedgeModel Shim, CadMeshData Render, CadRigidPose Pose)? _shwDiagnostic;
    private bool _shwTranslucent;
    private (string Key, CadMeshData Mesh)? _shwSectionCache;

    /// <summary>
    /// Observation overlay while editing one shim wedge. The committed document is never changed: the edited
    /// members' meshes are swapped for the observation mesh (the cross-section while the section view is on,
    /// otherwise the last diagnostic result), re-posed by the observation transforms, and drawn translucent
    /// when that is requested or when a blocked draft has no result to show.
    /// </summary>
    private ModelWorkspaceSnapshot ApplyShimWedgeObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        var edit = _shwEdit;
        if (edit is null) return snapshot;
        var instance = ShimWedgeObservedInstance(document);
        // A missing instance, another template or a missing body output leaves the snapshot
        // unchanged.
        if (instance?.TemplateId != "home-hardware.shim-wedge"
            || instance.Output("body") is not { } body)
        {
            return snapshot;
        }
        var members = document.Objects.Where(x => x.ItemId == body.ItemId).Select(x => x.Id).ToHashSet();
        // An output whose item has no objects in the document has nothing to swap.
        if (members.Count == 0) return snapshot;
        var diagnostic = _shwDiagnostic;
        var section = _shwViewMode == "section"
            ? ShimWedgeSectionMesh(instance, body, diagnostic)
            : diagnostic?.Render;
        if (section is not null)
        {
            // Without a section or a diagnostic result the committed member meshes stay in place.
            snapshot = ReplaceCableOrganizerMesh(snapshot, members, body.Mesh, section, instance.Origin);
        }
        var transforms = ShimWedgeObservationTransforms(document);
        if (transforms.Count > 0)
        {
            // The transformer's output is marked as not an interaction preview so the re-posed
            // observation draws like a settled view.
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms)
                with
                {
                    IsInteractionPreview = false
                };
        }

        // A blocking draft with no last accepted result to observe: the committed solid is drawn translucent
        // so it can never be mistaken for a healthy part.
        var blocking = diagnostic is null
            && !edit.CanUseCurrentResult
            && (edit.DraftErrors.Count > 0 || edit.State == TemplateEditState.Invalid);
        // With neither translucency requested nor a blocking draft, the snapshot keeps its normal
        // opacity.
        if (!_shwTranslucent && !blocking) return snapshot;
        // Index meshes by document-object order, the same way the workspace builder numbers them.
        var indices = snapshot.Objects.Select((x, i) => (x.Id, i))
            .Where(p => members.Contains(p.Id)).Select(p => p.i).ToHashSet();
        return snapshot with
        {
            RenderMeshes = snapshot.RenderMeshes.Select(m => members.Contains(m.ObjectId)
                ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" }
                : m).ToArray(),
            PreviewTriangles = snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex)
                ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" }
                : t).ToArray()
        };
    }

    /// <summary>The cross-section of the draft being dragged, cached by section plane so rotation/display
    /// changes rebuild nothing but moving the plane does. A section that cannot be built clears the cache
    /// and falls back to the full result beneath.</summary>
    private CadMeshData? ShimWedgeSectionMesh(
        CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output,
        (ShimWedgeModel Shim, CadMeshData Render, CadRigidPose Pose)? diagnostic)
    {
        ShimWedgeModel model;
        CadMeshData mesh;
        string meshKey;
        if (diagnostic is { } d)
        {
            model = d.Shim;
            mesh = d.Render;
            // A diagnostic render has no stored fingerprint, so its hash is the key; the "draft:"
            // prefix keeps it apart from committed output fingerprints.
            meshKey = "draft:" + CadTemplateInstance.Hash(d.Render);
        }
        else if (ShimWedgeParameterResolver.TryCached(instance.Parameters) is { } cached)
        {
            model = cached;
            mesh = output.Mesh;
            meshKey = output.MeshFingerprint;
        }
        else
        {
            // Resolution is started in the background and the full part is shown meanwhile; a
            // later refresh can find the cached model.
            WarmShimWedge(instance.Parameters);
            return null;
        }
        if (!model.HasGeometry) return null;          // nothing to cut into — whole part
        var plane = ShimWedgeCurrentPlane(model);
        // The key joins the mesh identity, plane id, normal and offset. "R" with the invariant
        // culture gives round-trip digits and a '.' decimal point, so the same plane always yields
        // the same key and any plane move misses the cache.
        var key = meshKey + "|" + plane.Id + "|" +
                  plane.Normal.X.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," +
                  plane.Normal.Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," +
                  plane.Normal.Z.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                  plane.D.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // Only the last section is kept, so returning to an earlier plane rebuilds it.
        if (_shwSectionCache is { } c && c.Key == key) return c.Mesh;
        try
        {
            var section = _shwGenerator.BuildSection(model, plane, mesh, default);
            _shwSectionCache = (key, section);
            return section;
        }
        catch (Exception x) when (x is InvalidOperationException or InvalidDataException)
        {
            // The cache is dropped so a stale section is never shown for this key; other exception
            // types propagate.
            _shwSectionCache = null;
            return null;
        }
    }
    private Func<int>? _sliceWorkspaceObjectCount;

    public void ConfigureSliceWorkspaceObjectCount(Func<int> count)
        => _sliceWorkspaceObjectCount = count ?? throw new ArgumentNullException(nameof(count));

    public int SliceWorkspaceObjectCount { get; private set; }

    public bool ShowSliceReceiveChoice
        => CurrentCadOutputIntent == CadOutputIntent.SendToSlice && SliceWorkspaceObjectCount > 0;

    public string SliceReceiveCaption
        => CadTexts.Format("Design.Output.SliceReceive.Caption", SliceWorkspaceObjectCount);

    /// <summary>
    /// Append holds whenever the choice is shown and replace is not selected, including when
    /// nothing is selected.
    /// </summary>
    public bool AppendToSliceWorkspace => ShowSliceReceiveChoice && SelectedSliceReceiveMode?.Key != "replace";

    private void RefreshSliceReceiveChoice(CadOutputIntent intent)
    {
        // A missing counter or a negative count is treated as zero, which hides the append/replace
        // choice; other intents always give zero.
        SliceWorkspaceObjectCount = intent == CadOutputIntent.SendToSlice
            ? Math.Max(0, _sliceWorkspaceObjectCount?.Invoke() ?? 0)
            : 0;
        SliceReceiveModes =
        [
            new("append", CadTexts["Design.Output.SliceReceive.Append"]),
            new("replace", CadTexts["Design.Output.SliceReceive.Replace"])
        ];
        OnPropertyChanged(nameof(SliceReceiveModes));
        // Each refresh resets the choice to append, the first entry, so a replace choice never
        // carries over between intents.
        SelectedSliceReceiveMode = SliceReceiveModes[0];
        OnPropertyChanged(nameof(SliceWorkspaceObjectCount));
        OnPropertyChanged(nameof(ShowSliceReceiveChoice));
        OnPropertyChanged(nameof(SliceReceiveCaption));
    }

    // ----- Soap Dish live editor (Document Preview session, one per typed CadPartSetTemplateInstance) -----

    public bool IsSoapDishOpen => _sdhEdit is not null;
    public Guid? SoapDishInstanceId => _sdhEdit?.InstanceId;

    /// <summary>The member role selected on the model (null when the designer is closed, or when nothing
    /// or an unmapped object is selected — exactly like the Clip designer).</summary>
    public string? SoapDishFocusRole => _sdhEdit is null ? null : _sdhFocusRole;

    internal IReadOnlyDictionary<string, Guid> SoapDishItemIds => _sdhItemIds;
    private Task? _sdhStepQueue;
    private bool _sdhLastStepStructural;
    private bool _sdhUpdating;

    // The panel input captured before the current change began.
    private Dictionary<string, TemplateParameterValue>? _sdhPriorInput;

    // Keys a switch can recompute — snapshotted and reverted together with the edited field.
    private static readonly string[] SoapDishDerivedKeys =
    [
        // Every key SoapDishParameterResolver.SyncDerived may write (either basis).
        "W", "D", "ex", "ey", "dr.a", "dr.dh"
    ];

    /// <summary>Starts a session seeded with the named preset (or the default preset when the name is unknown).</summary>
    public Task StartSoapDishAsync(string preset, CancellationToken token = default) =>
        StartSoapDishCoreAsync(SoapDishTemplateDefinition.CreatePreset(
            SoapDishTemplateDefinition.PresetIds.Contains(preset) ? preset : "F13-B"),
            null, null, token);

    /// <summary>Opens the editor on this existing instance; <paramref name="role"/> names the member
    /// to focus.</summary>
    public Task EditSoapDishAsync(CadPartSetTemplateInstance instance, string? role = null,
        CancellationToken token = default) =>
        StartSoapDishCoreAsync(null, instance, role, token);

    /// <summary>The panel's current values as contract parameter values.</summary>
    private Dictionary<string, TemplateParameterValue> SoapDishValues() =>
        _sdhPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);

    private void SetSoapDishValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The flag mutes the field-change handlers while values are written back, so a revert does
        // not start a new step.
        _sdhUpdating = true;
        try
        {
            foreach (var (key, value) in values)
            {
                if (!_sdhPanel!.Fields.TryGetValue(key, out var field)) continue;
                var parameter = field.Parameter;
                switch (value)
                {
                    // Fields are written only when the value differs, which avoids change
                    // notifications for equal values; unknown keys and value kinds not listed are
                    // skipped.
                    case TemplateNumberValue n when parameter.NumericValue != n.Value:
                        parameter.NumericValue = n.Value;
                        break;
                    case TemplateIntegerValue i when parameter.NumericValue != i.Value:
                        parameter.NumericValue = i.Value;
                        break;
                    case TemplateTextValue t when parameter.TextValue != t.Value:
                        parameter.TextValue = t.Value;
                        break;
                    case TemplateEnumValue e when parameter.SelectedOption != e.Value:
                        parameter.SelectedOption = e.Value;
                        break;
                    case TemplateBooleanValue b when parameter.BooleanValue != b.Value:
                        parameter.BooleanValue = b.Value;
                        break;
                }
            }
        }
        finally
        {
            _sdhUpdating = false;
        }
        // Resolution is refreshed once after all writes rather than per field.
        _sdhPanel!.RefreshResolution();
    }

    /// <summary>The model selection walks to the owning member: its own settings tab + zoom.</summary>
    private void FocusSoapDishRole(string role)
    {
        var panel = _sdhPanel;
        // Roles that are neither mapped to an item nor currently shown are ignored.
        if (panel is null || (!_sdhItemIds.ContainsKey(role)
            && !SoapDishShownRoles().Contains(role, StringComparer.Ordinal))) return;
        if (SoapDishSettingsPresentation.TabOfRole(role) is { } tabId)
        {
            var tab = panel.VisibleTabs.FirstOrDefault(t => t.Id == tabId);
            if (tab is not null && !ReferenceEquals(panel.SelectedTab, tab)) panel.SelectedTab = tab;
        }
        // The tab switch above runs even for the same role; the refreshes below run only when the
        // focus actually changes.
        if (role == _sdhFocusRole) return;
        _sdhFocusRole = role;
        OnPropertyChanged(nameof(SoapDishFocusRole));
        RefreshSoapDishPanel();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>Selects a member's design item on the model when the preview holds it, and focuses its
    /// settings.</summary>
    public void SelectSoapDishMember(string role)
    {
        if (_sdhEdit is null) return;
        if (!_sdhItemIds.TryGetValue(role, out var itemId))
        {
            // A role without a design item: only the settings focus.
            FocusSoapDishRole(role);
            return;
        }
        // Selection is made only when the preview document holds the item; the settings focus
        // happens either way.
        if (_session.PreviewDocument.Items?.Any(i => i.Id == itemId) == true)
        {
            SelectDesignItems([itemId]);
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
        }
        FocusSoapDishRole(role);
    }

    /// <summary>The free-object entry point: an object belonging to the managed group (or, while a draft
    /// replaces the members, one of the current-geometry core outputs) selects and focuses its role.</summary>
    private void SelectSoapDishMemberAt(Guid objectId)
    {
        if (_sdhEdit is null) return;
        // The preview document is searched first, then the committed document, since a draft may
        // show objects the committed one lacks.
        var itemId = _session.PreviewDocument.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId
            ?? _session.Document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId;
        string? role;
        if (itemId is { } item)
        {
            role = _sdhItemIds.FirstOrDefault(p => p.Value == item).Key;
        }
        else if (SoapDishObservedInstance(_session.PreviewDocument) is { } current
                 && SoapDishDraftReplacesMembers(current))
        {
            // Here the clicked object id is matched against output item ids, because a replacing
            // draft shows outputs that are not document objects.
            role = SoapDishDisplayedOutputs(current).FirstOrDefault(o => o.ItemId == objectId)?.Role;
        }
        else return;
        if (role is not null) FocusSoapDishRole(role);
    }

    /// <summary>A committed field change from the settings panel.</summary>
    private void SoapDishFieldChanged(object sender, string field)
    {
        if (_sdhUpdating || _sdhEdit is null || _sdhPanel is null) return;
        // Fire-and-forget: expected failures are caught inside and shown on the panel; other
        // exceptions end up on the discarded task.
        _ = HandleSoapDishFieldChangedAsync(field);
    }

    /// <summary>A stepped field change, with the values from before the step.</summary>
    private void SoapDishStepChanged(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_sdhUpdating || _sdhEdit is null || _sdhPanel is null) return;
        _ = HandleSoapDishFieldChangedAsync(field, before);
    }

    // Expected failures stay on the panel as its failure status.
    private async Task HandleSoapDishFieldChangedAsync(string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        try
        {
            await HandleSoapDishFieldCoreAsync(field, clickBefore);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException
            or ArgumentException or NotSupportedException)
        {
            // The status is set only when the panel is still open; other exception types are not
            // caught here.
            _sdhPanel?.SetFailureStatus(exception, false);
        }
    }

    private static bool SoapDishSwitchMayConfirm(string field) =>
        field is "style"
            or "dimBy"
            or "dr.by";

    internal static bool IsSoapDishStructuralField(string field) => field is
        "style" or "s.rot" or "dimBy" or "dr.by"
        or "s.shape" or "t.notch" or "dr.keep" or "dr.dir"
        or "t.feet" or "env.mode" or "correction";

    private static bool IsSoapDishMultiField(string field) => field is
        "correction" or "dimBy" or "dr.by" or "style";

    /// <summary>
    /// The input a step started from: the panel input captured before the change (or the given values),
    /// with the results of all queued steps applied on top.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> SoapDishInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        // The captured pre-change input wins over the passed values; queued steps are then applied
        // in queue order, so a later step's value for a key replaces an earlier one.
        var prior = _sdhPriorInput ?? values;
        // With nothing queued the prior dictionary is returned as is, not copied; callers must not
        // mutate it.
        if (_sdhQueuedSteps.Count == 0) return prior;
        var merged = new Dictionary<string, TemplateParameterValue>(prior, StringComparer.Ordinal);
        foreach (var queued in _sdhQueuedSteps)
            foreach (var (key, value) in queued.Item4) merged[key] = value;
        return merged;
    }

    /// <summary>
    /// The queue counts as busy while steps wait or the running step task has not completed; a
    /// finished task alone does not hold it.
    /// </summary>
    private bool SoapDishQueueBusy => _sdhQueuedSteps.Count > 0 || _sdhStepQueue is { IsCompleted: false };

    private bool SoapDishStepPending(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before) =>
        SoapDishQueueBusy || _sdhLastStepStructural && NeedsSoapDishPriorCommit(edit, before);

    private static (Dictionary<string, TemplateParameterValue> Before, Dictionary<string, TemplateParameterValue> After)
        SoapDishStepChanges(string field, IReadOnlyDictionary<string, TemplateParameterValue> before,
            IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var changedBefore = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var changedAfter = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var baseKey = SoapDishTemplateDefinition.BaseOf(field);
        // Multi fields compare every panel value, since a switch can rewrite any key. An optional
        // setting is recorded with its set flag so both revert together, and the derived keys are
        // always compared besides, leaving out the field itself so it is not listed twice.
        var keys = IsSoapDishMultiField(field)
            ? values.Keys
            : (SoapDishTemplateDefinition.OptionalKeys.Contains(baseKey)
                ? new[] { baseKey, SoapDishTemplateDefinition.SetId(baseKey) }
                : new[] { field })
                .Concat(SoapDishDerivedKeys.Where(k => k != field));
        foreach (var key in keys)
        {
            // Only keys present in both snapshots can be recorded; a key missing from either side
            // is skipped rather than treated as added or removed.
            if (!before.TryGetValue(key, out var old) || !values.TryGetValue(key, out var now)) continue;
            // The edited field is always kept even when its value is unchanged, so a step that
            // lands on the same value still has a before/after entry; other keys enter only when
            // they actually changed.
            if (key != field && Equals(old, now)) continue;
            changedBefore[key] = old;
            changedAfter[key] = now;
        }
        return (changedBefore, changedAfter);
    }
}
