/*
 * Builds cached cross-section meshes for the picture-frame preview and drives the plant-clip
 * parameter editor. The editor opens from a preset or an existing instance. SetPlantClipValues
 * writes template values into the panel while _pclUpdating is set, so the change handlers ignore
 * the notifications it causes. Field and step changes from the panel go to
 * HandlePlantClipFieldChangedAsync, which reports known exception types on the panel's status. The
 * step helpers rebuild the input as it was before a click by layering queued steps over
 * _pclPriorInput, then reduce a step to the fields it really changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.DoorSign;
using TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Queued step work. PlantClipQueueBusy counts it as busy until the task completes; null counts
    /// as idle.
    /// </summary>
    private Task? _pclStepQueue;
    /// <summary>
    /// When set, PlantClipStepPending also asks NeedsPlantClipPriorCommit whether the step must
    /// wait.
    /// </summary>
    private bool _pclLastStepStructural;
    /// <summary>
    /// Guard flag, raised only while SetPlantClipValues writes into the panel.
    /// </summary>
    private bool _pclUpdating;
    /// <summary>
    /// Input as it was before the last click; when null, PlantClipInputBeforeClick falls back to
    /// the current values.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _pclPriorInput;

    /// <summary>
    /// Picks the model and outer mesh from the draft diagnostic if it has a mesh for this role,
    /// otherwise from the saved model and the stored output mesh. With neither, it warms the frame
    /// and returns null. It then builds the section for the current plane and caches it, returning
    /// null on listed generation failures.
    /// </summary>
    private CadMeshData? PictureFrameSectionMesh(
        CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output,
        (PictureFrameModel Model, IReadOnlyDictionary<string, CadMeshData> Meshes,
            IReadOnlyDictionary<string, CadRigidPose> Poses)? diagnostic)
    {
        PictureFrameModel model;
        CadMeshData outer;
        string outerCacheKey;
        // Draft meshes are keyed by "draft:" plus a content hash, so they never share a cache
        // entry with a saved mesh fingerprint.
        if (diagnostic is { } current && current.Meshes.TryGetValue(output.Role, out var currentMesh))
        {
            (model, outer, outerCacheKey) = (current.Model, currentMesh,
                "draft:" + CadTemplateInstance.Hash(currentMesh));
        }
        else if (PictureFrameSavedModel(instance) is { } saved)
        {
            (model, outer, outerCacheKey) = (saved, output.Mesh, output.MeshFingerprint);
        }
        else
        {
            // With no model available, the section is unavailable on this call.
            WarmPictureFrame(instance);
            return null;
        }

        // Nothing is drawn when the model is not drawable or no plane is current for _pfrSection.
        if (!model.Drawable || PictureFrameCurrentPlane(model, _pfrSection) is not { } plane)
        {
            return null;
        }
        // The key combines mesh identity, role, plane id, normal and offset. The "R" format with
        // invariant culture gives round-trip text in every locale, so any change in the plane
        // yields a new key.
        var key = outerCacheKey +
            $"|{output.Role}|{plane.Id}|{plane.Normal.X.ToString("R", CultureInfo.InvariantCulture)}," +
            $"{plane.Normal.Y.ToString("R", CultureInfo.InvariantCulture)}," +
            $"{plane.Normal.Z.ToString("R", CultureInfo.InvariantCulture)}|{plane.D.ToString("R", CultureInfo.InvariantCulture)}";
        if (_pfrSectionCache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        try
        {
            var section = _pfrGenerator.BuildSection(model, plane, outer);
            // The cache is emptied as a whole, not pruned. The check runs before the insert, so it
            // holds at most 17 entries.
            if (_pfrSectionCache.Count > 16)
            {
                _pfrSectionCache.Clear();
            }
            _pfrSectionCache[key] = section;
            return section;
        }
        catch (Exception error) when (error
            is InvalidOperationException or InvalidDataException)
        {
            // Only these two exception types become null; other failures propagate to the caller.
            return null;
        }
    }

    public bool IsPlantClipOpen => _pclEdit is not null;

    public Guid? PlantClipInstanceId => _pclEdit?.InstanceId;

    internal IReadOnlyDictionary<string, Guid> PlantClipItemIds => _pclItemIds;

    public string? PlantClipFocusRole => _pclFocusRole;

    /// <summary>
    /// Unknown preset ids fall back to the "F23-A" preset.
    /// </summary>
    public Task StartPlantClipAsync(string preset, CancellationToken token = default)
        => StartPlantClipCoreAsync(PlantClipTemplateDefinition.CreatePreset(
            PlantClipTemplateDefinition.PresetIds.Contains(preset) ? preset : "F23-A"),
            null, null, token);

    public Task EditPlantClipAsync(CadPartSetTemplateInstance instance, string? role = null, CancellationToken token = default)
        => StartPlantClipCoreAsync(null, instance, role, token);

    /// <summary>
    /// Snapshot of every panel field as a contract value. It requires _pclPanel to be set.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> PlantClipValues()
        => _pclPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);

    /// <summary>
    /// Keeps the unparsed text only for fields that currently have draft errors and raw text. It is
    /// empty when no edit is open.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, string> PlantClipRawInputs()
    {
        var result = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        if (_pclEdit is null || _pclPanel is null) return result;
        foreach (var field in _pclEdit.DraftErrors.Keys)
        {
            if (_pclPanel.Fields.TryGetValue(field, out var panel) && panel.RawDraftText is { } raw)
            {
                result[field] = raw;
            }
        }
        return result;
    }

    /// <summary>
    /// Assigns only values that differ from the parameter, and skips fields that are not in the
    /// panel and value types it does not recognize.
    /// </summary>
    private void SetPlantClipValues(System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        _pclUpdating = true;
        try
        {
            foreach (var (field, value) in values)
            {
                if (!_pclPanel!.Fields.TryGetValue(field, out var panel)) continue;
                var parameter = panel.Parameter;
                switch (value)
                {
                    case TemplateNumberValue v when parameter.NumericValue != v.Value:
                        parameter.NumericValue = v.Value;
                        break;
                    case TemplateIntegerValue v when parameter.NumericValue != v.Value:
                        parameter.NumericValue = v.Value;
                        break;
                    case TemplateTextValue v when parameter.TextValue != v.Value:
                        parameter.TextValue = v.Value;
                        break;
                    case TemplateEnumValue v when parameter.SelectedOption != v.Value:
                        parameter.SelectedOption = v.Value;
                        break;
                    case TemplateBooleanValue v when parameter.BooleanValue != v.Value:
                        parameter.BooleanValue = v.Value;
                        break;
                }
            }
        }
        finally
        {
            // Reset in finally so a throwing setter cannot leave change handling switched off. The
            // single refresh below then covers the whole batch.
            _pclUpdating = false;
        }
        _pclPanel!.RefreshResolution();
    }

    private void PlantClipFieldChanged(object? sender, string field)
    {
        if (_pclUpdating || _pclEdit is null || _pclPanel is null) return;
        // Discarded task: the async handler catches its expected exceptions itself.
        _ = HandlePlantClipFieldChangedAsync(field, null);
    }

    private void PlantClipStepChanged(string field,
        System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
    {
        if (_pclUpdating || _pclEdit is null || _pclPanel is null) return;
        // before holds the values captured before the step click.
        _ = HandlePlantClipFieldChangedAsync(field, before);
    }

    private async Task HandlePlantClipFieldChangedAsync(string field,
        System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? clickBefore = null)
    {
        try
        {
            await HandlePlantClipFieldCoreAsync(field, clickBefore);
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException
            or ArgumentException or NotSupportedException)
        {
            // Only these exception types reach the status; any other exception escapes the
            // discarded task.
            _pclPanel?.SetFailureStatus(error, false);
        }
    }

    /// <summary>
    /// True only for "style" and "m.src".
    /// </summary>
    private static bool PlantClipSwitchMayConfirm(string field) => field is "style" or "m.src";

    internal static bool IsPlantClipStructuralField(string field) => field is
        "style" or "m.src" or "r.src" or "k.src" or "t.src" or "s.win" or "r.use" or "k.use" or "t.use"
        or "k.cap" or "t.ord" or "r.nn" or "t.pm" or "o.pb" or "o.pc" or "ob.use"
        or "evidence" or "correction";

    /// <summary>
    /// For these fields, the step diff scans every value key, not just the one field.
    /// </summary>
    private static bool IsPlantClipMultiField(string field) => field is
        "correction" or "style" or "evidence" or "m.src";

    /// <summary>
    /// Starts from _pclPriorInput, or from the current values, then overlays each queued step's
    /// Item4 in queue order so later steps win. For example, if prior has style=A and the queued
    /// steps set B and then C, the result has C.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>
        PlantClipInputBeforeClick(System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        var prior = _pclPriorInput ?? values;
        if (_pclQueuedSteps.Count == 0) return prior;
        var contained = new System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(
            prior, StringComparer.Ordinal);
        foreach (var queued in _pclQueuedSteps)
        {
            foreach (var (field, value) in queued.Item4) contained[field] = value;
        }
        return contained;
    }

    private bool PlantClipQueueBusy => _pclQueuedSteps.Count > 0 || (_pclStepQueue is { IsCompleted: false });

    /// <summary>
    /// A step waits while the queue is busy, or after a structural step whose prior commit is still
    /// needed.
    /// </summary>
    private bool PlantClipStepPending(TemplateEditSession<CadPartSetTemplateInstance> edit,
        System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
        => PlantClipQueueBusy || (_pclLastStepStructural && NeedsPlantClipPriorCommit(edit, before));

    /// <summary>
    /// Returns the before and after values for one step. Fields not present in both dictionaries
    /// are dropped.
    /// </summary>
    private static (System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Before,
        System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Values)
        PlantClipStepChanges(string field,
            System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before,
            System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        var lastBefore = new System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(StringComparer.Ordinal);
        var lastValues = new System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(StringComparer.Ordinal);
        var baseField = PlantClipTemplateDefinition.BaseOf(field);
        // For an optional field, the step covers its base field and the base's SetId. For a multi
        // field it covers all value keys; otherwise just the field itself.
        var fields = IsPlantClipMultiField(field)
            ? values.Keys
            : (System.Collections.Generic.IEnumerable<string>)(PlantClipTemplateDefinition.IsOptional(baseField)
                ? [baseField, PlantClipTemplateDefinition.SetId(baseField)]
                : [field]);
        foreach (var name in fields)
        {
            if (!before.TryGetValue(name, out var priorValue) || !values.TryGetValue(name, out var current)) continue;
            // The edited field is always kept, even if unchanged. Other fields are kept only when
            // their values differ.
            if (name == field || !Equals(priorValue, current))
            {
                lastBefore[name] = priorValue;
                lastValues[name] = current;
            }
        }
        return (lastBefore, lastValues);
    }
}
