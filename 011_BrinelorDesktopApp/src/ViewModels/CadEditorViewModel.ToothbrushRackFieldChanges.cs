/*
 * Narrows a workspace snapshot to the objects of the template being observed, and drives the
 * toothbrush rack template panel. Rack state lives in the `_tbr` fields: the edit session, the
 * panel, generated item ids by role, the focused role and the position. The public properties
 * expose that state, and read as closed or null when no edit is open. Panel edits enter through
 * ToothbrushRackFieldChanged and run in a discarded async task that turns four exception kinds
 * into a soft panel status. SetToothbrushRackValues raises `_tbrUpdating` so that its own writes
 * are not handled as steps. Static classifiers sort field keys into structural, multi and confirm
 * groups, and the step helpers build before and after value maps from the prior input and the
 * queued steps.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Owns the CAD editor's tool state, jobs, selection, and pending behavior edits
/// so MainWindowViewModel keeps page routing rather than editor implementation.
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Outside template observation the snapshot comes back unchanged. Otherwise only the
    /// template's objects are kept, along with their meshes and preview triangles. Every selection
    /// flag is cleared and every object is forced visible. Groups, modifiers, seam anchors, marks,
    /// paints, overlaps and build-volume violations are emptied, so the viewport shows the template
    /// alone.
    /// </summary>
    internal ModelWorkspaceSnapshot IsolateTemplateViewport(ModelWorkspaceSnapshot snapshot)
    {
        if (!IsTemplateObservation)
        {
            return snapshot;
        }

        var document = _session.PreviewDocument;
        HashSet<Guid> ids;
        // A ghost edit shows the part set being previewed. Its member item ids are matched to
        // preview-document objects through each object's ItemId, and those objects' own ids are
        // collected.
        if (HasTemplateGhostEdit)
        {
            var members = NewPartSetPreviewMembers();
            if (members.Count == 0)
            {
                // The shapes do not exist until the deferred generation lands;
                // they must not render old geometry or inflate the fit box.
                return snapshot;
            }

            ids = document.Objects
                .Where(o => o.ItemId is { } id && members.Contains(id))
                .Select(o => o.Id)
                .ToHashSet();
        }
        else
        {
            // Proposal ids come from the proposal's own document rather than the preview document.
            // Preview objects without an ItemId never match an applied set.
            var proposal = _session.TemplateProposal;
            var applied = AppliedPartSetMembers();
            // With no proposal, an applied part set whose panel stays open, or else the current selection, stands in
            // for the template's objects.
            ids = proposal?.Document.Objects.Select(item => item.Id).ToHashSet()
                ?? (applied.Count > 0
                    ? document.Objects.Where(o => o.ItemId is { } id && applied.Contains(id)).Select(o => o.Id).ToHashSet()
                    : document.SelectedObjectIds.ToHashSet());
        }
        // An open nameplate edit overrides whichever set was chosen above. The viewport then shows
        // only the procedural object built for the template node carrying that instance id, or
        // nothing when no node matches. The field is read once into a local, which the lookup
        // lambda captures.
        var nameplateEdit = _nameplateEdit;
        if (nameplateEdit is not null && document.Procedural is { } procedural)
        {
            var node = procedural.Program.Nodes.FirstOrDefault(n => n.Template?.InstanceId == nameplateEdit.InstanceId);
            ids = node is null
                ? []
                : [CadProceduralGraph.ObjectId(procedural.Program.Id, node.Id, $"template_{node.Id}")];
        }

        var objects = snapshot.Objects.Where(x => ids.Contains(x.Id)).ToArray();
        // Preview triangles refer to objects by position in Objects, so each kept object's old
        // index is mapped to its index in the filtered array. Example: with objects A, B and C,
        // keeping A and C gives {0→0, 2→1}, and B's triangles are dropped.
        var indices = snapshot.Objects.Select((x, i) => (x.Id, i)).Where(x => ids.Contains(x.Id))
            .Select((x, i) => (Old: x.i, New: i))
            .ToDictionary(x => x.Old, x => x.New);
        return snapshot with
        {
            Objects = objects.Select(x => x with
            {
                IsSelected = false,
                IsPrimarySelected = false,
                IsVisible = true
            }).ToArray(),
            SelectedObjectId = null,
            SelectedObjectIds = Array.Empty<Guid>(),
            Groups = Array.Empty<WorkspaceObjectGroup>(),
            RenderMeshes = snapshot.RenderMeshes.Where(x => ids.Contains(x.ObjectId))
                .Select(x => x with { Selected = false }).ToArray(),
            PreviewTriangles = snapshot.PreviewTriangles.Where(x => indices.ContainsKey(x.ObjectIndex))
                .Select(x => x with { ObjectIndex = indices[x.ObjectIndex], Selected = false }).ToArray(),
            Modifiers = Array.Empty<WorkspaceModifierSnapshot>(),
            SeamAnchors = Array.Empty<WorkspaceSeamAnchor>(),
            SurfaceMarks = Array.Empty<WorkspaceSurfaceMark>(),
            FacePaints = Array.Empty<WorkspaceFacePaint>(),
            ObjectOverlaps = Array.Empty<WorkspaceObjectOverlap>(),
            BuildVolumeViolations = Array.Empty<WorkspaceBuildVolumeViolation>()
        };
    }

    /// <summary>
    /// Focus role and position read as null whenever no rack edit is open, even if their backing
    /// fields still hold values.
    /// </summary>
    public bool IsToothbrushRackOpen => _tbrEdit is not null;
    public Guid? ToothbrushRackInstanceId => _tbrEdit?.InstanceId;
    public string? ToothbrushRackFocusRole => _tbrEdit is null ? null : _tbrFocusRole;
    public string? ToothbrushRackPosition => _tbrEdit is null ? null : _tbrPosition;
    internal IReadOnlyDictionary<string, Guid> ToothbrushRackItemIds => _tbrItemIds;

    /// <summary>Fresh toothbrush rack from a preset id.</summary>
    public Task StartToothbrushRackAsync(string preset, CancellationToken token = default) =>
        StartToothbrushRackCoreAsync(
            TorviNia.Core.Templates.ToothbrushRackTemplateDefinition.CreatePreset(
                TorviNia.Core.Templates.ToothbrushRackTemplateDefinition.PresetIds.Contains(preset)
                    ? preset
                    : "F15-C"),
            null, null, token);

    /// <summary>Edit an existing generated rack.</summary>
    public Task EditToothbrushRackAsync(
        TorviNia.Core.Templates.CadPartSetTemplateInstance instance,
        string? role = null,
        CancellationToken token = default) =>
        StartToothbrushRackCoreAsync(null, instance, role, token);

    /// <summary>
    /// Reads the panel's current field values keyed by field id, using ordinal comparison. The
    /// panel must be open, because `_tbrPanel` is dereferenced without a null check.
    /// </summary>
    private Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> ToothbrushRackValues() =>
        _tbrPanel!.Fields.ToDictionary(
            p => p.Key,
            p => p.Value.Parameter.ToContractValue(),
            StringComparer.Ordinal);

    /// <summary>
    /// Keys the panel lacks are skipped, and values whose kind has no case below are ignored. A
    /// field is written only when its value differs, so unchanged fields are left alone.
    /// </summary>
    private void SetToothbrushRackValues(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        // While the flag is set, ToothbrushRackStepChanged returns at once, so these programmatic
        // writes are not handled as user steps. The finally block clears the flag even if a setter
        // throws.
        _tbrUpdating = true;
        try
        {
            foreach (var (key, value) in values)
            {
                if (!_tbrPanel!.Fields.TryGetValue(key, out var field))
                {
                    continue;
                }

                var parameter = field.Parameter;
                switch (value)
                {
                    case TorviNia.Core.Templates.TemplateNumberValue number when parameter.NumericValue != number.Value:
                        parameter.NumericValue = number.Value;
                        break;
                    // Integer values land in the same numeric slot as number values.
                    case TorviNia.Core.Templates.TemplateIntegerValue integer when parameter.NumericValue != integer.Value:
                        parameter.NumericValue = integer.Value;
                        break;
                    case TorviNia.Core.Templates.TemplateTextValue text when parameter.TextValue != text.Value:
                        parameter.TextValue = text.Value;
                        break;
                    case TorviNia.Core.Templates.TemplateEnumValue option when parameter.SelectedOption != option.Value:
                        parameter.SelectedOption = option.Value;
                        break;
                    case TorviNia.Core.Templates.TemplateBooleanValue boolean when parameter.BooleanValue != boolean.Value:
                        parameter.BooleanValue = boolean.Value;
                        break;
                }
            }
        }
        finally
        {
            _tbrUpdating = false;
        }

        // Resolution is refreshed once after the flag is cleared, rather than once per written
        // field.
        _tbrPanel!.RefreshResolution();
    }

    private void FocusToothbrushRackRole(string role)
    {
        var panel = _tbrPanel;
        if (panel is null)
        {
            return;
        }

        // Roles that are neither generated items nor among the shown roles are ignored.
        if (!_tbrItemIds.ContainsKey(role)
            && !ToothbrushRackShownRoles().Contains(role))
        {
            return;
        }

        // The drip tray role maps to the tray tab and every other role to the brush tab. The tab
        // is switched even when the role is already focused; only the steps after the role check
        // are skipped.
        var tabId = role == "dripTray" ? "tray" : "brush";
        var tab = panel.VisibleTabs.FirstOrDefault(t => t.Id == tabId);
        if (tab is not null && panel.SelectedTab != tab)
        {
            panel.SelectedTab = tab;
        }

        if (role == _tbrFocusRole)
        {
            return;
        }

        // A new focus role raises its property change, then refreshes the panel, the viewport
        // dimensions and the preview, in that order.
        _tbrFocusRole = role;
        base.OnPropertyChanged(nameof(ToothbrushRackFocusRole));
        RefreshToothbrushRackPanel();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    public void SelectToothbrushRackMember(string role)
    {
        if (_tbrEdit is null)
        {
            return;
        }

        // A role with no generated item is still focused, without touching the design selection.
        if (!_tbrItemIds.TryGetValue(role, out var id))
        {
            FocusToothbrushRackRole(role);
            return;
        }

        // The item is selected only when its id is present in the preview document's items; the
        // role is focused either way.
        if (_session.PreviewDocument.Items?.Any(i => i.Id == id) == true)
        {
            SelectDesignItems(new[] { id });
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
        }
        FocusToothbrushRackRole(role);
    }

    public void SelectToothbrushRackPosition(string id)
    {
        var panel = _tbrPanel;
        // Only positions listed as active by the resolver for the panel's current values are
        // accepted. Re-selecting the current position does nothing.
        if (_tbrEdit is null || panel is null
            || !TorviNia.Core.Templates.ToothbrushRackParameterResolver.ActiveIds(
                    ToothbrushRackValues()).Contains(id)
            || id == _tbrPosition)
        {
            return;
        }

        // The new position is stored before the panel re-resolves and refreshes, so both steps
        // read it.
        _tbrPosition = id;
        base.OnPropertyChanged(nameof(ToothbrushRackPosition));
        panel.RefreshResolution();
        RefreshToothbrushRackPanel();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Plain field edits carry no before map, unlike step changes, which may pass one.
    /// </summary>
    private void ToothbrushRackFieldChanged(object? sender, string field) =>
        ToothbrushRackStepChanged(field, before: null);

    private void ToothbrushRackStepChanged(
        string field,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? before)
    {
        // Returns while SetToothbrushRackValues is writing, or once the edit or panel has closed.
        // The handler's task is discarded, so the caller never waits on it.
        if (_tbrUpdating || _tbrEdit is null || _tbrPanel is null)
        {
            return;
        }

        _ = HandleToothbrushRackFieldChangedAsync(field, before);
    }

    // Model validation over impossible combinations is normal transient state
    // while the user moves between option steps; it must never turn into a
    // failure surface or alert, only a soft status on the panel.
    private async Task HandleToothbrushRackFieldChangedAsync(
        string field,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? clickBefore = null)
    {
        try
        {
            // Only the four listed exception kinds become a panel status; other exceptions are not
            // caught here.
            await HandleToothbrushRackFieldCoreAsync(field, clickBefore);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            _tbrPanel?.SetFailureStatus(ex, false);
        }
    }

    /// <summary>The field's base id when it is a per-brush field, else the field itself.</summary>
    private static string ToothbrushRackBaseField(string field) =>
        TorviNia.Core.Templates.ToothbrushRackTemplateDefinition.SplitBrushId(field)?.Item2 ?? field;

    /// <summary>
    /// True for five fixed keys, and for any field whose base id is "hm", whether per-brush or not.
    /// </summary>
    private static bool ToothbrushRackSwitchMayConfirm(string field) =>
        field is "style" or "rk.form" or "per" or "layBy" or "c.by"
        || ToothbrushRackBaseField(field) == "hm";

    /// <summary>Fields that switch the rack between discrete platforms: the
    /// preview must isolate them per change rather than race regenerations.</summary>
    internal static bool IsToothbrushRackStructuralField(string field) => field switch
    {
        "style" or "layBy" or "order" or "rk.form" or "per" or "lay" or "c.by" or "dst.mode" or "correction" => true,
        _ => false
    }
        // A structural switch's collapse resets depth and dimensions across
        // catalog lanes; those frames are observable, not continuous.
        || ToothbrushRackBaseField(field) is "use" or "mm" or "sec" or "ho" or "hm";

    /// <summary>Fields where several committed changes may still be answered
    /// by a single serialized regeneration, with the full value map as input.</summary>
    private static bool IsToothbrushRackMultiField(string field) => field switch
    {
        "correction" or "style" or "layBy" or "order" or "rk.form" or "per"
            or "c.by" => true,
        _ => false
    } || ToothbrushRackBaseField(field) == "hm";

    /// <summary>Values before the click that opened the current observation,
    /// with every queued step's values laid over them.</summary>
    private Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> ToothbrushRackInputBeforeClick(
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        // The held prior input is used when there is one, else the current values. With nothing
        // queued, that map itself is returned, not a copy.
        var input = _tbrPriorInput ?? values;
        if (_tbrQueuedSteps.Count == 0)
        {
            return input;
        }

        // Queued steps are laid over a copy in enumeration order, so the last step's value for a
        // key wins. Example: prior style A, then queued steps setting B and C, yields C.
        var clicked = new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(
            input, StringComparer.Ordinal);
        foreach (var (_, _, _, queued) in _tbrQueuedSteps)
        {
            foreach (var (key, value) in queued)
            {
                clicked[key] = value;
            }
        }
        return clicked;
    }

    /// <summary>True while steps are queued or a step task is still running.</summary>
    private bool ToothbrushRackQueueBusy =>
        _tbrQueuedSteps.Count > 0
        || _tbrStepQueue is { IsCompleted: false };

    /// <summary>Whether a committed step must stay pending: the queue is busy,
    /// or the last step was structural and still needs the prior commit.</summary>
    private bool ToothbrushRackStepPending(
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before) =>
        ToothbrushRackQueueBusy
        || (_tbrLastStepStructural
            && NeedsToothbrushRackPriorCommit(edit, before));

    /// <summary>Old and new values of the keys a step touched: the field itself
    /// (or every key for a multi field) and the resolver's derived keys, kept
    /// only where the value actually changed or the key is the field.</summary>
    private static (
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Old,
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> New) ToothbrushRackStepChanges(
        string field,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        var changedOld = new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(StringComparer.Ordinal);
        var changedNew = new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(StringComparer.Ordinal);
        // BaseOf gives the canonical id that decides whether the field is optional.
        var canonical = TorviNia.Core.Templates.ToothbrushRackTemplateDefinition.BaseOf(field);
        // For a multi field, every key of the new values is compared and no derived keys are
        // added. Otherwise, an optional field contributes its canonical id and its SetId companion
        // in place of the field key, and a plain field contributes itself. In both non-multi cases
        // the resolver's derived keys are appended, minus the field, so it is not visited twice.
        var keys = IsToothbrushRackMultiField(field)
            ? (IEnumerable<string>)values.Keys
            : (TorviNia.Core.Templates.ToothbrushRackTemplateDefinition.IsOptional(canonical)
                ? new[] { canonical, TorviNia.Core.Templates.ToothbrushRackTemplateDefinition.SetId(canonical) }
                : new[] { field })
              .Concat(TorviNia.Core.Templates.ToothbrushRackParameterResolver.DerivedKeys
                  .Where(k => k != field));
        foreach (var key in keys)
        {
            // A key must exist in both maps. The field key, when listed, is kept even if
            // unchanged; any other key is kept only when Equals finds a difference. Example: field
            // x with before {x:1, d:2} and values {x:1, d:3}, where d is derived, gives Old {x:1,
            // d:2} and New {x:1, d:3}.
            if (before.TryGetValue(key, out var old)
                && values.TryGetValue(key, out var current)
                && (key == field || !Equals(old, current)))
            {
                changedOld[key] = old;
                changedNew[key] = current;
            }
        }

        return (changedOld, changedNew);
    }
}
