using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SpongeRack;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>br-080 §6: authoring controller for one open CAD document.
/// Host-agnostic — the shell hands presentation services via delegates.</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    private bool _srkTranslucent;

    /// <summary>Editor-owned observation: the solid preview always shows;
    /// translucency is added on failure or when requested.</summary>
    private ModelWorkspaceSnapshot ApplySpongeRackObservation(
        CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        if (_srkEdit is null)
        {
            return snapshot;
        }

        var instance = SpongeRackObservedInstance(document);
        // Only a sponge-rack instance that has a "body" output is observed. Anything else gets the
        // unmodified snapshot.
        if (instance is not { TemplateId: "kitchen-bath.sponge-rack" }
            || instance.Output("body") is not { } body)
        {
            return snapshot;
        }

        var objects = document.Objects.Where(x => x.ItemId == body.ItemId)
            .Select(x => x.Id).ToHashSet();
        // If no document object belongs to the body item, there is nothing to replace or tint.
        if (objects.Count == 0)
        {
            return snapshot;
        }

        var diagnostic = _srkDiagnostic;
        // Any mode other than "section" shows the diagnostic mesh, which is null when none is
        // held. In that case the snapshot keeps its solid body mesh.
        var components = _srkViewMode switch
        {
            "section" => SpongeRackSectionMesh(instance, body, diagnostic),
            "diagnostic" => diagnostic?.Mesh,
            _ => diagnostic?.Mesh,
        };
        if (components is not null)
        {
            // section null (unreachable for a valid draft) safely keeps the
            // solid component; the preview must never disappear entirely.
            snapshot = ReplaceCableOrganizerMesh(
                snapshot, objects, body.Mesh, components, instance.Origin);
        }

        // apply the occurrence transforms to the observed snapshot.
        var transforms = SpongeRackObservationTransforms(document);
        if (transforms.Count > 0)
        {
            // Transforms are applied with the interaction transformer, but the result is marked as
            // not an interaction preview because it is the steady observed state.
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms)
                with { IsInteractionPreview = false };
        }

        // Counts as failed only when no diagnostic mesh is held. A held diagnostic is already the
        // shown geometry, so session errors alone do not turn it translucent.
        var failed = diagnostic is null && !_srkEdit.CanUseCurrentResult
            && (_srkEdit.DraftErrors.Count > 0
                || _srkEdit.State == TemplateEditState.Invalid);
        if (!_srkTranslucent && !failed)
        {
            return snapshot;
        }

        // Triangles refer to objects by their position in snapshot.Objects, not by id. Each
        // matching id is mapped to its index here, after any transforms, so triangle and mesh
        // selection cover the same objects.
        var indices = snapshot.Objects
            .Select((x, i) => (x.Id, i))
            .Where(p => objects.Contains(p.Id))
            .Select(p => p.i).ToHashSet();
        // record `with` creates new meshes/triangles — shared references in
        // prepared render data are never mutated in place.
        return snapshot with
        {
            RenderMeshes = snapshot.RenderMeshes.Select(m => objects.Contains(m.ObjectId)
                ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" }
                : m).ToArray(),
            PreviewTriangles = snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex)
                ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" }
                : t).ToArray(),
        };
    }

    /// <summary>bx-536: cached cross-section; the cache is
    /// advisory and must not become a generation path.</summary>
    private CadMeshData? SpongeRackSectionMesh(
        CadPartSetTemplateInstance instance,
        CadPartSetTemplateOutput body,
        (SpongeRackModel Model, CadMeshData Mesh)? diagnostic)
    {
        SpongeRackModel model;
        CadMeshData mesh;
        string fingerprint;
        if (diagnostic is { } draft)
        {
            model = draft.Model;
            mesh = draft.Mesh;
            // The "draft:" prefix keeps a hash of the draft mesh from ever equalling a committed
            // body fingerprint in the shared cache slot.
            fingerprint = "draft:" + CadTemplateInstance.Hash(draft.Mesh);
        }
        else
        {
            // Without a diagnostic, the model is evaluated from the instance parameters and paired
            // with the committed body mesh and its fingerprint.
            model = SpongeRackParameterResolver.EvaluateCached(instance.Parameters);
            mesh = body.Mesh;
            fingerprint = body.MeshFingerprint;
        }

        // The section position (round-trip "R" format) and the keep-low flag join the key. The
        // same mesh cut at a different X therefore misses the cache. Invariant culture keeps the
        // key independent of the user's decimal separator.
        fingerprint += string.Create(CultureInfo.InvariantCulture,
            $"|{SpongeRackGenerator.SectionX(model):R}|{SpongeRackGenerator.SectionKeepsLow(model)}");
        if (_srkSectionCache is { } cached && cached.Fingerprint == fingerprint)
        {
            return cached.Mesh;
        }

        // Infeasible or degenerate sections: advisory display must
        // never throw in the UI path — keep the solid presentation.
        try
        {
            var section = _srkGenerator.BuildSection(model, mesh);
            _srkSectionCache = (fingerprint, section);
            return section;
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // The cache is cleared on failure so the next call retries the build instead of
            // returning a section for an earlier key. Other exception types still propagate.
            _srkSectionCache = null;
            return null;
        }
    }
    private Task? _stcStepQueue;
    private bool _stcLastStepStructural;
    // values before a click-triggered switch; null when none is held.
    private Dictionary<string, TemplateParameterValue>? _stcPriorInput;

    /// <summary>True while a stencil instance is being authored (STC shape).</summary>
    public bool IsStencilOpen => _stcEdit is not null;

    /// <summary>The stencil instance under edit; null
    /// when no stencil session is open.</summary>
    public Guid? StencilInstanceId => _stcEdit?.InstanceId;

    internal IReadOnlyDictionary<string, Guid> StencilItemIds => _stcItemIds;

    /// <summary>Starts a new stencil template session with a Core preset.</summary>
    public Task StartStencilAsync(string preset, CancellationToken token = default)
    {
        // An unknown preset id falls back to "P01" instead of failing.
        var source = StencilTemplateDefinition.PresetIds.Contains(preset) ? preset : "P01";
        return StartStencilCoreAsync(StencilTemplateDefinition.CreatePreset(source), null, token);
    }

    /// <summary>Opens an existing stencil instance for editing.</summary>
    public Task EditStencilAsync(CadPartSetTemplateInstance instance, CancellationToken token = default)
        => StartStencilCoreAsync(null, instance, token);

    /// <summary>Starts a stencil session from already-evaluated values.</summary>
    internal Task StartStencilWithValuesAsync(
        IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
        => StartStencilCoreAsync(new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal), null, token);

    private Dictionary<string, TemplateParameterValue> StencilValues()
        => _stcPanel!.Fields.ToDictionary(
            p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);

    private Dictionary<string, string> StencilRawInputs()
    {
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        // Raw text belongs to the field's OWN authoring state. Parsing it
        // through the selected units would compare "1.2" (inch input) with
        // a millimetre value and disable the visible Validate button even
        // though the text is exactly the re-run input.
        if (_stcEdit is not { } edit || _stcPanel is not { } panel)
        {
            return raw;
        }

        // Only keys with draft errors carry raw text. The panel field's own draft text wins over
        // _stcElementRaw, and a key found in neither is omitted.
        foreach (var key in edit.DraftErrors.Keys)
        {
            if (panel.Fields.TryGetValue(key, out var field)
                && field.RawDraftText is { } text)
            {
                raw[key] = text;
            }
            else if (_stcElementRaw.TryGetValue(key, out var element))
            {
                raw[key] = element;
            }
        }
        return raw;
    }

    private void SetStencilValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // This flag stops StencilFieldChanged and StencilStepChanged from treating these
        // programmatic writes as user edits and queueing steps.
        _stcUpdating = true;
        try
        {
            // Only keys with a panel field are applied; others must never
            // become orphan controls.
            foreach (var (key, value) in values)
            {
                if (!_stcPanel!.Fields.TryGetValue(key, out var field))
                {
                    continue;
                }

                var v = field.Parameter;
                switch (value)
                {
                    // Values are assigned only when they differ, so unchanged fields raise no
                    // change notification. Integers and numbers share NumericValue. Value kinds
                    // not matched here are left untouched.
                    case TemplateNumberValue n when v.NumericValue != n.Value:
                        v.NumericValue = n.Value;
                        break;
                    case TemplateIntegerValue i when v.NumericValue != i.Value:
                        v.NumericValue = i.Value;
                        break;
                    case TemplateTextValue t when v.TextValue != t.Value:
                        v.TextValue = t.Value;
                        break;
                    case TemplateEnumValue e when v.SelectedOption != e.Value:
                        v.SelectedOption = e.Value;
                        break;
                    case TemplateBooleanValue b when v.BooleanValue != b.Value:
                        v.BooleanValue = b.Value;
                        break;
                }
            }
        }
        finally
        {
            // Reset in finally so a throwing setter cannot leave every later field change ignored.
            _stcUpdating = false;
        }

        // Refresh the resolution display so no control shows stale values.
        _stcPanel!.RefreshResolution();
        SyncStencil2DWithDraft();
    }

    private void StencilFieldChanged(object? sender, string field)
    {
        // Echoes raised while values are written programmatically are dropped, as are events with
        // no open session or panel.
        if (_stcUpdating || _stcEdit is null || _stcPanel is null)
        {
            return;
        }

        // Fire-and-forget. Expected failures are turned into panel status inside the handler, so
        // the discarded task is never awaited here.
        _ = HandleStencilFieldChangedAsync(field);
    }

    /// <summary>Editor-owned commit seam (bx-538): the panel passes the
    /// pre-click frozen set, the guarded single-flight commits it.</summary>
    private void StencilStepChanged(
        string field, IReadOnlyDictionary<string, TemplateParameterValue>? before)
    {
        if (_stcUpdating || _stcEdit is null || _stcPanel is null)
        {
            return;
        }
        _ = HandleStencilFieldChangedAsync(field, before);
    }

    private async Task HandleStencilFieldChangedAsync(
        string field, IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        try
        {
            await HandleStencilFieldCoreAsync(field, clickBefore);
        }
        // Await-stage failures (the document may CHANGE at any await) must
        // never tear down state — they land as bounded panel status only.
        // Programming errors (NullReference etc.) must stay unobserved.
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException
            or ArgumentException or NotSupportedException)
        {
            _stcPanel?.SetFailureStatus(ex, false);
        }
    }

    /// <summary>Single switch authority: these fields' changes rebuild
    /// staged documents before (or renounce to) commit.</summary>
    internal static IReadOnlyList<string> StencilSwitchFields { get; } =
        ["t1.f", "t2.f", "t1.al", "t2.al", "pn.sh", "shape",
         "pp.use", "ob.use", "pn.use", "pa.use", "tr.use",
         "pp.src", "ob.src", "pn.src", "preset", "pr.mat", "import", "bridge",
         "pn.shape", "out.pose", "evidence", "tr.keep", "graphic", "content", "element",
         "correction"];

    /// <summary>
    /// Only fields in StencilSwitchFields may ask for switch confirmation.
    /// </summary>
    private static bool StencilSwitchMayConfirm(string field) => StencilSwitchFields.Contains(field);

    /// <summary>A field whose change rebuilds the staged structure — a
    /// value change staged under an earlier structure basis must be
    /// obsoleted (bx-532 P1-15).</summary>
    internal static bool IsStencilStructuralField(string field) =>
        StencilSwitchFields.Contains(field)
        || field is "t1.f" or "t2.f" or "t1.al" or "t2.al" or "pn.sh" or "shape" or "pp.use" or "ob.use"
        || field is "pn.use" or "pa.use" or "tr.use" or "pp.src" or "ob.src" or "pn.src" or "preset"
        || field is "pr.mat" or "import" or "bridge" or "pn.shape" or "out.pose" or "evidence" or "tr.keep"
        || field is "graphic" or "content" or "element" or "correction";

    private static bool IsStencilMultiField(string field)
        => field is "correction" or "evidence" or "preset" or "import" or "bridge" or "graphic" or "content" or "element" or "shape";

    /// <summary>The pre-click values for a switch: the held prior input
    /// (or the given values) with every queued step's values laid over it.</summary>
    private Dictionary<string, TemplateParameterValue> StencilInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        // The held prior input wins over the given values. Queued steps are then laid over it in
        // queue order, so a later step's value for a key replaces an earlier one.
        var basis = _stcPriorInput ?? values;
        if (_stcQueuedSteps.Count == 0)
        {
            // With no queued steps the basis is returned as is, not copied, so callers must not
            // mutate it.
            return basis;
        }

        var merged = new Dictionary<string, TemplateParameterValue>(basis, StringComparer.Ordinal);
        foreach (var step in _stcQueuedSteps)
        {
            foreach (var (key, value) in step.Item4)
            {
                merged[key] = value;
            }
        }

        return merged;
    }

    /// <summary>Busy while a step is queued or the step queue is still
    /// running.</summary>
    private bool StencilQueueBusy => _stcQueuedSteps.Count > 0
        || _stcStepQueue is { IsCompleted: false };

    private bool StencilStepPending(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before) =>
        StencilQueueBusy || (_stcLastStepStructural && NeedsStencilPriorCommit(edit, before));

    /// <summary>Each step's own staged values restore for any committable
    /// same-identity label; stale labels keep the current basis, and the
    /// holdback diff is against the step values recorded then.</summary>
    private static (Dictionary<string, TemplateParameterValue> Restore,
        Dictionary<string, TemplateParameterValue> Record) StencilStepChanges(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var restore = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var record = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var baseKey = StencilTemplateDefinition.BaseOf(field);
        // Multi-field labels cover every value key the label can stage.
        IEnumerable<string> keys = IsStencilMultiField(field)
            ? values.Keys
            : (StencilTemplateDefinition.IsOptional(baseKey)
                ? [baseKey, StencilTemplateDefinition.SetId(baseKey)]
                : [field]);
        foreach (var key in keys)
        {
            // The field's own key is always recorded, even when its value did not change. Other
            // keys are recorded only when changed. A key missing from either dictionary is
            // skipped.
            if (before.TryGetValue(key, out var prior) && values.TryGetValue(key, out var now)
                && (key == field || !Equals(prior, now)))
            {
                restore[key] = prior;
                record[key] = now;
            }
        }

        return (restore, record);
    }
}
