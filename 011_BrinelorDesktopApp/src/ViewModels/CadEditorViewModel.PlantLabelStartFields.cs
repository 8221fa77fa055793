/*
 * Handles two parts of the template editor: previewing a garden planter in its special view modes,
 * and starting and syncing the plant label editor. For the planter, per-member offset matrices
 * become world transforms for each drawn object, and the snapshot's meshes are swapped, moved and
 * made translucent. For the plant label, panel values go to and from contract values, field edits
 * start fire-and-forget handlers, and three fields record queued and structural steps. Writes that
 * come from code set `_pltUpdating` so the change handlers ignore them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Workspace-backed editor for the local complete-template authoring flows.</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Pending step work; while it has not completed, `PlantLabelQueueBusy` reports busy.
    /// </summary>
    private Task? _pltStepQueue;
    /// <summary>
    /// When set, a new step counts as pending whenever `NeedsPlantLabelPriorCommit` asks for the
    /// previous input to be committed first.
    /// </summary>
    private bool _pltLastStepStructural;
    /// <summary>
    /// Input recorded before a click; `PlantLabelInputBeforeClick` uses it in place of the current
    /// values when present.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _pltPriorInput;

    /// <summary>
    /// Returns an offset matrix for one member in the instance's local frame, or null when the
    /// member stays put. For "path" the pot moves by the path pose offset, and a zero offset gives
    /// null. For "explode" the pot moves beside the tray: with a tray width of 100 and a pot width
    /// of 60 the x shift is 50 + 30 + 6 = 86. It is also lowered by PotShift - SeatOffset - E. For
    /// "print" it uses the print matrix, but only for non-empty meshes.
    /// </summary>
    internal static Matrix4x4? PlanterMemberMatrix(
        CadPartSetTemplateOutput output, PlanterModel model, string mode, int progress)
    {
        // Turns a local offset into a translation along the model's placement axes.
        Matrix4x4 Shift(double dx, double dy, double dz)
        {
            var d = model.Placement.Direction(new CadVector3(dx, dy, dz));
            return Matrix4x4.CreateTranslation((float)d.X, (float)d.Y, (float)d.Z);
        }
        switch (mode)
        {
            case "path" when output.Role == "pot":
                var pose = model.PathPose(progress);
                return pose.Offset == 0 ? null : Shift(0, 0, pose.Offset);
            case "explode" when output.Role == "pot"
                && model.Pot is { } pot && model.PotMember is { } potMember && model.TrayMember is { } trayMember:
                return Shift(
                    trayMember.Size[0] / 2 + potMember.Size[0] / 2 + 6,
                    0,
                    -(model.PotShift - model.SeatOffset - pot.E));
            case "print" when output.Mesh.Vertices.Length > 0:
                return DeviceStandPrintMatrix(output, 0);
        }
        return null;
    }

    /// <summary>
    /// Builds per-object world matrices for the path, explode and print views. It returns an empty
    /// map when no planter edit is open, the mode is different, or the model or tray is missing.
    /// </summary>
    internal Dictionary<Guid, Matrix4x4> PlanterObservationTransforms(CadDocument document)
    {
        var result = new Dictionary<Guid, Matrix4x4>();
        if (_plnEdit is null || _plnViewMode is not ("path" or "explode" or "print")
            || document.Items is null) return result;
        var instance = PlanterObservedInstance(document);
        if (instance is not { TemplateId: "garden.planter" }) return result;
        var model = PlanterDisplayedModel(instance);
        // A model that is not ready yet starts warming, and this pass shows no transforms.
        if (model is null) { WarmPlanter(instance); return result; }
        if (model.Tray is null) { return result; }
        var origin = instance.Origin;
        foreach (var output in instance.Outputs)
        {
            // Uses the diagnostic draft mesh and print pose for the role when present, so print
            // matrices follow the draft geometry rather than the saved output.
            var observed = _plnDiagnostic is { } diagnostic
                && diagnostic.Meshes.TryGetValue(output.Role, out var meshData)
                ? output with
                {
                    Mesh = meshData,
                    PrintFrame = diagnostic.Poses[output.Role],
                }
                : output;
            var relative = PlanterMemberMatrix(observed, model, _plnViewMode, _plnProgress);
            if (relative is not { } matrix) continue;
            var item = document.Items.FirstOrDefault(i => i.Id == output.ItemId);
            if (item is null) continue;
            var pose = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            if (!Matrix4x4.Invert(pose, out var inverse)) continue;
            // Numerics matrices multiply row vectors, so the steps run left to right. They undo
            // the item's edit pose, move the instance origin to zero, apply the member offset,
            // move back and reapply the pose. This way the offset acts in the instance frame.
            var world = inverse
                * Matrix4x4.CreateTranslation((float)-origin.X, (float)-origin.Y, (float)-origin.Z)
                * matrix
                * Matrix4x4.CreateTranslation((float)origin.X, (float)origin.Y, (float)origin.Z)
                * pose;
            // All objects of the same item share one matrix.
            foreach (var cadObject in document.Objects.Where(x => x.ItemId == output.ItemId))
                result[cadObject.Id] = world;
        }
        return result;
    }

    /// <summary>
    /// Changes the workspace snapshot for the planter preview. It swaps in section or diagnostic
    /// meshes, applies the view transforms, then may fade the planter's objects.
    /// </summary>
    private ModelWorkspaceSnapshot ApplyPlanterObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        var edit = _plnEdit;
        if (edit is null) return snapshot;
        var instance = PlanterObservedInstance(document);
        if (instance is not { TemplateId: "garden.planter" }) return snapshot;
        var diagnostic = _plnDiagnostic;
        var all = new HashSet<Guid>();
        foreach (var output in instance.Outputs)
        {
            var ids = document.Objects.Where(x => x.ItemId == output.ItemId)
                .Select(x => x.Id).ToHashSet();
            if (ids.Count == 0) continue;
            all.UnionWith(ids);
            // In section mode the cut mesh replaces the member. Otherwise the diagnostic draft
            // mesh for the role is used, if there is one.
            var observed = _plnViewMode == "section"
                ? PlanterSectionMesh(instance, output, diagnostic)
                : diagnostic is { } value && value.Meshes.TryGetValue(output.Role, out var mesh) ? mesh : null;
            if (observed is { } observedMesh)
                snapshot = ReplaceCableOrganizerMesh(
                    snapshot, ids, output.Mesh, observedMesh, instance.Origin);
        }
        if (all.Count == 0) return snapshot;
        var transforms = PlanterObservationTransforms(document);
        if (transforms.Count > 0)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms) with
            {
                IsInteractionPreview = false,
            };
        // A placeholder is shown when there is no diagnostic, the current result can't be used,
        // and the draft has errors or is invalid.
        var placeholder = diagnostic is null && !edit.CanUseCurrentResult &&
            (edit.DraftErrors.Count > 0 || edit.State == TemplateEditState.Invalid);
        if (!_plnTranslucent && !placeholder) return snapshot;
        // Preview triangles point at objects by index into `snapshot.Objects`, so the planter ids
        // are turned into those indices.
        var indices = snapshot.Objects.Select((x, i) => (x.Id, i))
            .Where(p => all.Contains(p.Id)).Select(p => p.i).ToHashSet();
        return snapshot with
        {
            RenderMeshes = snapshot.RenderMeshes.Select(m => all.Contains(m.ObjectId)
                ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" }
                : m).ToArray(),
            PreviewTriangles = snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex)
                ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" }
                : t).ToArray(),
        };
    }

    /// <summary>
    /// Returns the section cut for one member, or null when there is no model, no tray, or the
    /// build fails. A failed build is not cached and is tried again on the next call.
    /// </summary>
    private CadMeshData? PlanterSectionMesh(CadPartSetTemplateInstance instance,
        CadPartSetTemplateOutput output,
        (PlanterModel Model, IReadOnlyDictionary<string, CadMeshData> Meshes,
        IReadOnlyDictionary<string, CadRigidPose> Poses)? diagnostic)
    {
        PlanterModel model;
        CadMeshData mesh;
        string key;
        // The draft diagnostic mesh comes first and is keyed by its hash. The saved model with the
        // output mesh is the fallback, keyed by the output fingerprint.
        if (diagnostic is { } value && value.Meshes.TryGetValue(output.Role, out var diagnosticMesh))
        {
            model = value.Model;
            mesh = diagnosticMesh;
            key = "draft:" + CadTemplateInstance.Hash(diagnosticMesh);
        }
        else if (PlanterSavedModel(instance) is { } saved)
        {
            model = saved;
            mesh = output.Mesh;
            key = output.MeshFingerprint;
        }
        else
        {
            WarmPlanter(instance);
            return null;
        }
        if (model.Tray is null) return null;
        var plane = PlanterCurrentPlane(model, _plnSection);
        // The plane is added to the key with invariant round-trip formatting, so any change in its
        // normal or offset gives a new cache entry.
        key += string.Create(CultureInfo.InvariantCulture,
            $"|{plane.Id}|{plane.Normal.X:R},{plane.Normal.Y:R},{plane.Normal.Z:R}|{plane.D:R}");
        if (_plnSectionCache.TryGetValue(key, out var cached)) return cached;
        try
        {
            var cut = _plnGenerator.BuildSection(model, plane, mesh);
            // The cache is cleared when it has more than 8 entries, so it never holds more than 9.
            if (_plnSectionCache.Count > 8) _plnSectionCache.Clear();
            _plnSectionCache[key] = cut;
            return cut;
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            return null;
        }
    }

    public bool IsPlantLabelOpen => _pltEdit is not null;
    public Guid? PlantLabelInstanceId => _pltEdit?.InstanceId;
    internal IReadOnlyDictionary<string, Guid>? PlantLabelItemIds => _pltItemIds;
    public string? PlantLabelFocusRole => _pltFocusRole;

    public Task StartPlantLabelAsync(
        string preset, CancellationToken token = default)
    {
        // An unknown preset id falls back to "F21-A".
        return StartPlantLabelCoreAsync(PlantLabelTemplateDefinition.CreatePreset(
            PlantLabelTemplateDefinition.PresetIds.Contains(preset) ? preset : "F21-A"), null, null, token);
    }

    public Task EditPlantLabelAsync(
        CadPartSetTemplateInstance instance, string? role = null,
        CancellationToken token = default)
    {
        return StartPlantLabelCoreAsync(null, instance, role, token);
    }

    /// <summary>
    /// Needs an open panel; keys are compared ordinally.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> PlantLabelValues() => _pltPanel!.Fields.ToDictionary(
        p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);

    /// <summary>
    /// Returns raw draft text only for fields that have draft errors and still hold unparsed text.
    /// Without an edit or a panel it returns an empty map.
    /// </summary>
    private Dictionary<string, string> PlantLabelRawInputs()
    {
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        var edit = _pltEdit; var panel = _pltPanel;
        if (edit is null || panel is null) return raw;
        foreach (var field in edit.DraftErrors.Keys)
            if (panel.Fields.TryGetValue(field, out var value) && value.RawDraftText is { } text) raw[field] = text;
        return raw;
    }

    /// <summary>
    /// Writes values into the panel under `_pltUpdating` so the field-change handlers don't start
    /// steps. Unknown names are skipped, and only changed values are assigned. Resolution is
    /// refreshed once, after the flag is cleared.
    /// </summary>
    private void SetPlantLabelValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        _pltUpdating = true;
        try
        {
            foreach (var pair in values)
            {
                var name = pair.Key; var value = pair.Value;
                if (!_pltPanel!.Fields.TryGetValue(name, out var field)) continue;
                var parameter = field.Parameter;
                switch (value)
                {
                    case TemplateNumberValue number:
                        if (parameter.NumericValue != number.Value) parameter.NumericValue = number.Value;
                        break;
                    // Integers are stored in the same numeric slot as numbers.
                    case TemplateIntegerValue integer:
                        if (parameter.NumericValue != integer.Value) parameter.NumericValue = integer.Value;
                        break;
                    case TemplateTextValue text:
                        if (parameter.TextValue != text.Value) parameter.TextValue = text.Value;
                        break;
                    case TemplateEnumValue choice:
                        if (parameter.SelectedOption != choice.Value) parameter.SelectedOption = choice.Value;
                        break;
                    case TemplateBooleanValue boolean:
                        if (parameter.BooleanValue != boolean.Value) parameter.BooleanValue = boolean.Value;
                        break;
                }
            }
        }
        finally { _pltUpdating = false; }
        _pltPanel!.RefreshResolution();
    }

    private void PlantLabelFieldChanged(object? sender, string field)
    {
        if (_pltUpdating || _pltEdit is null || _pltPanel is null) return;
        // Fire-and-forget; errors are handled inside the async handler.
        _ = HandlePlantLabelFieldChangedAsync(field);
    }

    private void PlantLabelStepChanged(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_pltUpdating || _pltEdit is null || _pltPanel is null) return;
        _ = HandlePlantLabelFieldChangedAsync(field, before);
    }

    private async Task HandlePlantLabelFieldChangedAsync(string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // Only these exception types are shown as a failure status on the panel; any other
        // exception is left on the discarded task.
        try { await HandlePlantLabelFieldCoreAsync(field, clickBefore); }
        catch (Exception exception) when (exception is InvalidOperationException
            or InvalidDataException or ArgumentException or NotSupportedException)
        { _pltPanel?.SetFailureStatus(exception, false); }
    }

    /// <summary>
    /// Of all fields, only "style" may ask for confirmation when switched.
    /// </summary>
    private static bool PlantLabelSwitchMayConfirm(string field) => field == "style";

    internal static bool IsPlantLabelStructuralField(string field) => field is
        "style" or "tx.on" or "tx.al" or "en.ob" or "ar.dir" or "tx.son" or "tx.rel" or "en.use"
         or "io.use" or "en.src" or "tx.mode" or "en.Duse" or "o.pb" or "o.pi" or "tx.f" or
        "evidence" or "correction";

    /// <summary>
    /// Each of these four fields is also in the structural set.
    /// </summary>
    private static bool IsPlantLabelMultiField(string field) =>
        field is "correction" or "style" or "evidence" or "tx.f";

    private Dictionary<string, TemplateParameterValue> PlantLabelInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        // With no queued steps the baseline itself is returned, not a copy. Otherwise the values
        // of each queued step are laid over a copy in queue order, so a later step wins for a
        // shared name.
        var baseline = _pltPriorInput ?? values;
        if (_pltQueuedSteps.Count == 0) return baseline;
        var merged = new Dictionary<string, TemplateParameterValue>(baseline, StringComparer.Ordinal);
        foreach (var queued in _pltQueuedSteps)
            foreach (var (name, value) in queued.Item4) merged[name] = value;
        return merged;
    }

    private bool PlantLabelQueueBusy => _pltQueuedSteps.Count > 0
        || _pltStepQueue is { IsCompleted: false };

    private bool PlantLabelStepPending(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // A step is pending while the queue is busy, or when the last step was structural and the
        // previous input still needs a commit.
        return PlantLabelQueueBusy || (_pltLastStepStructural
            && NeedsPlantLabelPriorCommit(edit, before));
    }
}
