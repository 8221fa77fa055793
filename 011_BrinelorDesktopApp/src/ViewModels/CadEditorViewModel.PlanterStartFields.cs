/*
 * Adjusts the workspace snapshot while a plant-clip template edit is open, and moves values
 * between the planter template's parameter panel and its edit session. ApplyPlantClipObservation
 * matches the observed instance's outputs to document objects, then hides, re-meshes, transforms
 * and tints them by view mode and draft state. It gets section meshes from PlantClipSectionMesh,
 * which keeps a small keyed cache. On the planter side, panel field events go through guard
 * handlers into an async core, with _plnUpdating silencing them while code writes values back. The
 * queue helpers work out what counts as the "before" input of a step and which entries changed.
 */
using TorviNia.Core.Templates;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Draft geometry for the open plant-clip edit: the model plus preview meshes and poses keyed
    /// by output role. When it is null, the saved output meshes are used instead.
    /// </summary>
    private (
        TorviNia.Geometry.Templates.PlantClip.PlantClipModel Model,
        IReadOnlyDictionary<string, TorviNia.Core.Models.CadMeshData> Preview,
        IReadOnlyDictionary<string, TorviNia.Core.Models.CadRigidPose> Poses)? _pclDiagnostic;
    /// <summary>
    /// When set, every plant-clip object is drawn at 0.4 opacity even if the draft is valid.
    /// </summary>
    private bool _pclTranslucent;
    private TemplateSettingsViewModel? _plnPanel;
    /// <summary>
    /// The step task that is running; while it has not completed, PlanterQueueBusy reports true.
    /// </summary>
    private Task? _plnStepQueue;
    private bool _plnLastStepStructural;
    /// <summary>
    /// True only while SetPlanterValues writes into the panel, so the change handlers ignore the
    /// writes it triggers.
    /// </summary>
    private bool _plnUpdating;
    /// <summary>
    /// The baseline input that PlanterInputBeforeClick uses before falling back to the panel's
    /// current values.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _plnPriorInput;

    private Workspace.ModelWorkspaceSnapshot ApplyPlantClipObservation(
        TorviNia.Core.Models.CadDocument document,
        Workspace.ModelWorkspaceSnapshot snapshot)
    {
        // The snapshot is left unchanged unless a plant-clip edit is open and the observed
        // instance is a plant-clip template.
        if (_pclEdit is null)
        {
            return snapshot;
        }
        var instance = PlantClipObservedInstance(document);
        if (instance?.TemplateId != "garden.plant-clip")
        {
            return snapshot;
        }
        var diagnostic = _pclDiagnostic;
        var all = new HashSet<Guid>();
        var hidden = new HashSet<Guid>();
        foreach (var output in instance.Outputs)
        {
            var ids = document.Objects.Where(x => x.ItemId == output.ItemId).Select(x => x.Id).ToHashSet();
            // Outputs with no matching document object add nothing, so `all` stays empty if none
            // match and the snapshot is returned after mesh replacement only.
            if (ids.Count is 0) continue;
            all.UnionWith(ids);
            // "body" mode hides closure outputs and "closure" mode hides body outputs; any other
            // mode hides nothing.
            if (_pclViewMode == "body" && output.Role == "closure"
                || _pclViewMode == "closure" && output.Role == "body")
            {
                hidden.UnionWith(ids);
            }
            // Section mode cuts a mesh for each output; other modes swap in the draft preview mesh
            // for the output's role when a diagnostic has one, and otherwise keep the saved mesh.
            var mesh = _pclViewMode == "section"
                ? PlantClipSectionMesh(instance, output, diagnostic)
                : diagnostic is { } value
                    && value.Preview.TryGetValue(output.Role, out var preview) ? preview : null;
            if (mesh is not null)
            {
                snapshot = ReplaceCableOrganizerMesh(snapshot, ids, output.Mesh, mesh, instance.Origin);
            }
        }
        if (all.Count is 0) return snapshot;
        if (hidden.Count > 0)
        {
            snapshot = snapshot with
            {
                Objects = [.. snapshot.Objects.Select(x => hidden.Contains(x.Id) ? x with { IsVisible = false } : x)],
                PreviewTriangles = [.. snapshot.PreviewTriangles.Where(x => x.ObjectIndex < 0 || x.ObjectIndex >= snapshot.Objects.Count || !hidden.Contains(snapshot.Objects[x.ObjectIndex].Id))],
                RenderMeshes = [.. snapshot.RenderMeshes.Where(x => !hidden.Contains(x.ObjectId))],
            };
        }
        var transforms = PlantClipObservationTransforms(document);
        if (transforms.Count > 0)
        {
            // Clearing IsInteractionPreview keeps the observation transforms from being marked as
            // a live drag preview.
            snapshot = Workspace.WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms) with
            {
                IsInteractionPreview = false,
            };
        }
        // A draft counts as invalid only when no diagnostic preview exists, the session cannot
        // reuse its current result, and it has field errors or an Invalid state.
        var invalidDraft = diagnostic is null
            && !_pclEdit.CanUseCurrentResult
            && (_pclEdit.DraftErrors.Count > 0 || _pclEdit.State == TorviNia.Core.Templates.TemplateEditState.Invalid);
        if (!_pclTranslucent && !invalidDraft) return snapshot;
        // Object positions are collected so that preview triangles, which point at objects by
        // index rather than by id, can be tinted as well.
        var indices = snapshot.Objects
            .Select((x, i) => (x.Id, i))
            .Where(p => all.Contains(p.Id))
            .Select(p => p.i)
            .ToHashSet();
        return snapshot with
        {
            RenderMeshes = [.. snapshot.RenderMeshes.Select(m => all.Contains(m.ObjectId) ? m with { Opacity = .4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m)],
            PreviewTriangles = [.. snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex) ? t with { Opacity = .4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t)],
        };
    }

    private TorviNia.Core.Models.CadMeshData? PlantClipSectionMesh(
        TorviNia.Core.Templates.CadPartSetTemplateInstance instance,
        TorviNia.Core.Templates.CadPartSetTemplateOutput output,
        (
            TorviNia.Geometry.Templates.PlantClip.PlantClipModel Model,
            IReadOnlyDictionary<string, TorviNia.Core.Models.CadMeshData> Preview,
            IReadOnlyDictionary<string, TorviNia.Core.Models.CadRigidPose> Poses)? diagnostic)
    {
        TorviNia.Geometry.Templates.PlantClip.PlantClipModel model;
        TorviNia.Core.Models.CadMeshData full;
        string fingerprint;
        // The draft preview is tried first, then the saved model with the stored output mesh; if
        // neither exists, warming starts and null is returned so the caller keeps the unsectioned
        // mesh.
        if (diagnostic is { } value && value.Preview.TryGetValue(output.Role, out var previewMesh))
        {
            model = value.Model;
            full = previewMesh;
            // The draft mesh is hashed on each call because it has no stored fingerprint; the
            // "draft:" prefix keeps these keys apart from saved ones.
            fingerprint = "draft:" + TorviNia.Core.Templates.CadTemplateInstance.Hash(previewMesh);
        }
        else if (PlantClipSavedModel(instance) is { } savedModel)
        {
            model = savedModel;
            full = output.Mesh;
            fingerprint = output.MeshFingerprint;
        }
        else
        {
            WarmPlantClip(instance);
            return null;
        }
        if (!model.Drawable) return null;
        var plane = PlantClipCurrentPlane(model, _pclSection);
        // Round-trip ("R") invariant formatting keeps keys identical for identical planes whatever
        // the UI culture is, so a plane shifted by even the smallest amount gets a new entry.
        var key = fingerprint + "|" + plane.Id + "|"
            + string.Create(
                System.Globalization.CultureInfo.InvariantCulture, $"{plane.Normal.X:R},{plane.Normal.Y:R},{plane.Normal.Z:R}|{plane.D:R}");
        if (_pclSectionCache.TryGetValue(key, out var cached)) return cached;
        try
        {
            var result = _pclGenerator.BuildSection(model, plane, full);
            // The cache is emptied whole rather than evicted one entry at a time: it grows to 9
            // entries, and the next miss clears it and stores 1.
            if (_pclSectionCache.Count > 8) _pclSectionCache.Clear();
            _pclSectionCache[key] = result;
            return result;
        }
        catch (InvalidOperationException) { return null; }
        catch (InvalidDataException) { return null; }
    }

    public bool IsPlanterOpen => _plnEdit is not null;
    public Guid? PlanterInstanceId => _plnEdit?.InstanceId;
    internal IReadOnlyDictionary<string, Guid> PlanterItemIds => _plnItemIds;
    public string? PlanterFocusRole => _plnFocusRole;

    /// <summary>
    /// Unknown preset ids fall back to "F22-A"; a new planter has no instance and no focus role.
    /// </summary>
    public Task StartPlanterAsync(string preset, CancellationToken token = default)
        => StartPlanterCoreAsync(
            TorviNia.Core.Templates.PlanterTemplateDefinition.CreatePreset(
                TorviNia.Core.Templates.PlanterTemplateDefinition.PresetIds.Contains(preset) ? preset : "F22-A"),
            null,
            null,
            token);

    public Task EditPlanterAsync(
        TorviNia.Core.Templates.CadPartSetTemplateInstance instance,
        string? role = null,
        CancellationToken token = default)
        => StartPlanterCoreAsync(null, instance, role, token);

    /// <summary>
    /// Requires _plnPanel to be set; the dictionary uses ordinal keys to match the other planter
    /// dictionaries.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> PlanterValues()
        => _plnPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
    /// <summary>
    /// Collects the raw typed text only for fields that currently have draft errors, so unparsed
    /// input is not lost; the result is empty when no edit or panel is open.
    /// </summary>
    private Dictionary<string, string> PlanterRawInputs()
    {
        Dictionary<string, string> raw = new(StringComparer.Ordinal);
        if (_plnEdit is null || _plnPanel is null) return raw;
        foreach (var id in _plnEdit.DraftErrors.Keys)
            if (_plnPanel.Fields.TryGetValue(id, out var field) && field.RawDraftText is { } text)
                raw[id] = text;
        return raw;
    }
    private void SetPlanterValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        _plnUpdating = true;
        try
        {
            foreach (var (id, value) in values)
            {
                if (!_plnPanel!.Fields.TryGetValue(id, out var field))
                {
                    continue;
                }
                var parameter = field.Parameter;
                // Each value is written only when it differs from the field's current one;
                // integers share NumericValue with numbers, and ids with no panel field are
                // skipped.
                if (value is TemplateNumberValue number)
                {
                    if (parameter.NumericValue != number.Value) parameter.NumericValue = number.Value;
                }
                else if (value is TemplateIntegerValue integer)
                {
                    if (parameter.NumericValue != integer.Value) parameter.NumericValue = integer.Value;
                }
                else if (value is TemplateTextValue text)
                {
                    if (parameter.TextValue != text.Value) parameter.TextValue = text.Value;
                }
                else if (value is TemplateEnumValue enumeration)
                {
                    if (parameter.SelectedOption != enumeration.Value) parameter.SelectedOption = enumeration.Value;
                }
                else if (value is TemplateBooleanValue boolean && parameter.BooleanValue != boolean.Value)
                {
                    parameter.BooleanValue = boolean.Value;
                }
            }
        }
        finally { _plnUpdating = false; }
        // Resolution is refreshed after the flag is cleared, once for the whole batch.
        _plnPanel!.RefreshResolution();
    }
    private void PlanterFieldChanged(object? sender, string field)
    {
        if (_plnUpdating || _plnEdit is null || _plnPanel is null) return;
        // Fire-and-forget: the handler returns at once, and errors are reported from
        // HandlePlanterFieldChangedAsync.
        HandlePlanterFieldChangedAsync(field);
    }
    private void PlanterStepChanged(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_plnUpdating || _plnEdit is null || _plnPanel is null) return;
        HandlePlanterFieldChangedAsync(field, before);
    }
    private async Task HandlePlanterFieldChangedAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // Only these four exception types become a failure status on the panel; any other
        // exception is left in the returned task.
        try { await HandlePlanterFieldCoreAsync(field, clickBefore); }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        { _plnPanel?.SetFailureStatus(exception, false); }
    }
    private static bool PlanterSwitchMayConfirm(string field) => field == "style";
    internal static bool IsPlanterStructuralField(string field)
        => field is "style" or "w.use" or "r.use" or "r.src" or "d.on" or "d.pr"
            or "d.ps" or "t.sh" or "r.sh" or "o.pp" or "o.pt" or "evidence" or "correction";
    private static bool IsPlanterMultiField(string field)
        => field == "correction" || field == "style" || field == "evidence";
    private Dictionary<string, TemplateParameterValue> PlanterInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        // For example, with a prior input of {w:10} and queued steps ending in {w:12} and then
        // {w:14}, the result has w=14, because later steps overwrite earlier ones.
        var prior = _plnPriorInput ?? values;
        if (_plnQueuedSteps.Count == 0) return prior;
        Dictionary<string, TemplateParameterValue> queued = new(prior, StringComparer.Ordinal);
        foreach (var (_, _, _, after) in _plnQueuedSteps)
            foreach (var (id, value) in after) queued[id] = value;
        return queued;
    }
    private bool PlanterQueueBusy
        => _plnQueuedSteps.Count > 0 || _plnStepQueue is { IsCompleted: false };
    private bool PlanterStepPending(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
        => PlanterQueueBusy
           || (_plnLastStepStructural && NeedsPlanterPriorCommit(edit, before));
    private static (Dictionary<string, TemplateParameterValue> PriorChanged, Dictionary<string, TemplateParameterValue> AfterChanged)
        PlanterStepChanges(
            string field,
            IReadOnlyDictionary<string, TemplateParameterValue> before,
            IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        Dictionary<string, TemplateParameterValue> priorChanged = new(StringComparer.Ordinal);
        Dictionary<string, TemplateParameterValue> afterChanged = new(StringComparer.Ordinal);
        var baseField = TorviNia.Core.Templates.PlanterTemplateDefinition.BaseOf(field);
        // Multi fields compare every current key; an optional field compares its base and that
        // base's set id; any other field compares only itself.
        IEnumerable<string> conditions = !IsPlanterMultiField(field)
            ? TorviNia.Core.Templates.PlanterTemplateDefinition.IsOptional(baseField)
                ? [baseField, TorviNia.Core.Templates.PlanterTemplateDefinition.SetId(baseField)]
                : [field]
            : values.Keys;
        // Ids missing from either dictionary are skipped. The edited field is always recorded even
        // if unchanged; for example, with "style" before {style:a, w:1} and after {style:b, w:1},
        // only style appears, with a and b.
        foreach (var id in conditions)
            if (before.TryGetValue(id, out var was) && values.TryGetValue(id, out var now)
                && (id == field || !Equals(was, now)))
            { priorChanged[id] = was; afterChanged[id] = now; }
        return (priorChanged, afterChanged);
    }
}
