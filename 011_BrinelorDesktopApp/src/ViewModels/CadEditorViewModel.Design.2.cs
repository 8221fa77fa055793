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
    private DoorSignPatternSource? _plainSvgDraft;
    private (string FileName, byte[] Data)? _plainSvgFile;
    private Task? _pclStepQueue;
    private bool _pclLastStepStructural;
    private bool _pclUpdating;
    private Dictionary<string, TemplateParameterValue>? _pclPriorInput;

    private CadMeshData? PictureFrameSectionMesh(
        CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output,
        (PictureFrameModel Model, IReadOnlyDictionary<string, CadMeshData> Meshes,
            IReadOnlyDictionary<string, CadRigidPose> Poses)? diagnostic)
    {
        PictureFrameModel model;
        CadMeshData outer;
        string outerCacheKey;
        // A live diagnostic mesh for this role wins over the saved model; its cache key gets a
        // "draft:" prefix and a content hash so draft sections never collide with saved ones keyed
        // by fingerprint.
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
            // With neither a diagnostic nor a saved model there is nothing to cut yet; warming
            // starts that work and this call returns null, so a later call can find the model.
            WarmPictureFrame(instance);
            return null;
        }

        if (!model.Drawable || PictureFrameCurrentPlane(model, _pfrSection) is not { } plane)
        {
            return null;
        }
        // The key folds in the outer mesh identity, role, plane id, normal and offset; "R"
        // formatting keeps the doubles round-trippable, so two planes that differ only in a low
        // digit never share a cached section.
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
            // The cache is bounded crudely: once it holds more than 16 sections it is emptied
            // entirely before the new one is stored, so it never grows past 17 entries.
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
            return null;
        }
    }

    public DoorSignImportEditorViewModel PlainSvgImportEditor => _plainSvgEditor;

    public bool IsPlainSvgEditing => _plainSvgEditor.IsEditing;

    public void OpenPlainSvgEditor(string fileName, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        try
        {
            // The import runs before any state changes, so a file that fails to parse leaves the
            // editor closed and only the failure status set.
            _plainSvgDraft = DoorSignPatternImporter.FromSvg(data, fileName);
            _plainSvgFile = (fileName, data);
            _plainSvgEditor.IsEditing = true;
            _plainSvgEditor.Status = "";
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException)
        {
            // Closing first clears whatever draft was open before, so a failed import never leaves
            // a stale draft beside the error.
            ClosePlainSvgEditor();
            _plainSvgEditor.Status = CadTexts.Format("Design.SvgImport.Failed", PlainSvgFailureText(error));
        }
        // Runs on both success and failure so the panel always reflects the state just set.
        RefreshPlainSvgEditor();
    }

    private void ClosePlainSvgEditor()
    {
        _plainSvgDraft = null;
        _plainSvgFile = null;
        _plainSvgEditor.IsEditing = false;
        _plainSvgEditor.Paths = [];
        _plainSvgEditor.Notices = [];
        _plainSvgEditor.EditActions = [];
        _plainSvgEditor.SolidPreview = null;
        _plainSvgEditor.OffPreview = null;
    }

    private void RefreshPlainSvgEditor()
    {
        var e = _plainSvgEditor;
        if (_plainSvgDraft is { } draft)
        {
            var (width, height) = PatternSourceSize(draft);
            e.Title = CadTexts.Format("Design.SvgImport.Title", draft.Name);
            e.SourceInfo = CadTexts.Format("Design.SvgImport.Source",
                draft.FileName, draft.Unit, D2(width), D2(height), draft.Paths.Count, draft.ActiveCount);
            List<DeskPlateNotice> notices = [.. draft.Diagnostics
                .Select((diagnostic, i) => new DeskPlateNotice(PpNoticeKind.Warning,
                    TemplateSharedText.ResolveAny(diagnostic, null), $"Design.SvgImport.Diagnostic.{i}"))];
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.SvgImport.Rule"], "Design.SvgImport.Rule"));
            e.Notices = notices;
            Dictionary<string, string> roleLabels = new(StringComparer.Ordinal)
            {
                ["solid"] = CadTexts["Design.SvgImport.Role.Solid"],
                ["hole"] = CadTexts["Design.SvgImport.Role.Hole"],
                ["stroke"] = CadTexts["Design.SvgImport.Role.Stroke"],
                ["off"] = CadTexts["Design.SvgImport.Role.Off"]
            };
            FillPatternEditorDraft(e, draft, "Design.SvgImport",
                p => CadTexts.Format("Design.SvgImport.Detail",
                    TemplateUiText.Resolve("Design.SvgImport.Kind." + p.Kind, p.Kind),
                    CadTexts[p.Closed ? "Design.SvgImport.Closed" : "Design.SvgImport.Open"],
                    p.Points.Length / 2),
                OnPlainSvgPathChanged, DeletePlainSvgPath,
                CadTexts["Design.SvgImport.PreviewSolid"], CadTexts["Design.SvgImport.PreviewEmpty"],
                roleLabels, name => CadTexts.Format("Design.SvgImport.DeleteName", name));
            e.EditActions =
            [
                new DeskPlateAction(CadTexts["Design.SvgImport.AddCircle"],
                    new RelayCommand(() => AddPlainSvgShape("circle")),
                    "Design.SvgImport.AddCircle", tone: "ghost"),
                new DeskPlateAction(CadTexts["Design.SvgImport.AddRect"],
                    new RelayCommand(() => AddPlainSvgShape("rect")),
                    "Design.SvgImport.AddRect", tone: "ghost"),
                new DeskPlateAction(CadTexts["Design.SvgImport.Apply"],
                    new AsyncRelayCommand(ApplyPlainSvgAsync), "Design.SvgImport.Apply", tone: "primary"),
                new DeskPlateAction(CadTexts["Design.SvgImport.Cancel"],
                    new RelayCommand(() => { ClosePlainSvgEditor(); RefreshPlainSvgEditor(); }),
                    "Design.SvgImport.Cancel", tone: "ghost")
            ];
        }
        // Resources and entry actions are cleared whether or not a draft exists; only the draft
        // branch fills the rest.
        e.Resources = [];
        e.EntryActions = [];
        OnPropertyChanged(nameof(IsPlainSvgEditing));
    }

    private string PlainSvgFailureText(Exception error)
    {
        Trace.TraceError("Plain SVG import: {0}", error);
        // A width out of range gets its own localized message rather than the generic failure
        // text.
        if (error is ArgumentOutOfRangeException { ParamName: "width" })
        {
            return CadTexts["TemplateShared.C-PATTERN-WIDTH"];
        }
        var message = TemplateSharedText.ResolveFailure(error.Message, DesktopErrorPresentation.CreateMessage(error));
        return message;
    }

    private static string D2(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private void OnPlainSvgPathChanged(DoorSignPathRowViewModel row)
    {
        if (_plainSvgDraft is not { } draft)
        {
            return;
        }
        try
        {
            // Each step returns a new draft; the field is only replaced once both steps succeed,
            // so a rejected stroke width leaves the previous draft intact.
            var next = DoorSignPatternImporter.SetRole(draft, row.Id, row.SelectedRole.Value);
            if (row.IsStroke)
            {
                next = DoorSignPatternImporter.SetStrokeWidth(next, row.Id, row.StrokeWidth);
            }
            _plainSvgDraft = next;
            _plainSvgEditor.Status = "";
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or ArgumentOutOfRangeException)
        {
            _plainSvgEditor.Status = PlainSvgFailureText(error);
        }
        RefreshPlainSvgEditor();
    }

    private void DeletePlainSvgPath(string id)
    {
        if (_plainSvgDraft is not { } draft)
        {
            return;
        }
        try
        {
            _plainSvgDraft = DoorSignPatternImporter.Delete(draft, id);
            _plainSvgEditor.Status = CadTexts["Design.SvgImport.Deleted"];
        }
        catch (InvalidOperationException error)
        {
            _plainSvgEditor.Status = PlainSvgFailureText(error);
        }
        RefreshPlainSvgEditor();
    }

    private void AddPlainSvgShape(string kind)
    {
        if (_plainSvgDraft is not { } draft)
        {
            return;
        }
        try
        {
            _plainSvgDraft = DoorSignPatternImporter.AddShape(draft, kind,
                CadTexts[kind == "circle" ? "Design.SvgImport.Kind.added-circle" : "Design.SvgImport.Kind.added-rect"]);
        }
        catch (InvalidDataException error)
        {
            _plainSvgEditor.Status = PlainSvgFailureText(error);
        }
        RefreshPlainSvgEditor();
    }

    private async Task ApplyPlainSvgAsync()
    {
        // Needs both the draft and the original file bytes; the bytes are attached as provenance
        // to the created item.
        if (_plainSvgDraft is not { } draft || _plainSvgFile is not var (fileName, data))
        {
            return;
        }
        (Vector2[][] Solid, Vector2[][] Off) regions;
        Vector2[][] result;
        try
        {
            regions = DoorSignPatternRegion.Regions(draft);
            // Off regions are subtracted from solid ones; the result may be empty even when paths
            // are active, e.g. a hole covering the whole solid.
            result = NameplatePlanarGeometry.Difference(regions.Solid, regions.Off);
        }
        catch (Exception error) when (error is InvalidDataException or DoorSignGenerationException)
        {
            _plainSvgEditor.Status = PlainSvgFailureText(error);
            RefreshPlainSvgEditor();
            return;
        }
        // An empty difference is reported as the empty-preview text instead of creating an item
        // with no geometry.
        if (result.Length == 0)
        {
            _plainSvgEditor.Status = CadTexts["Design.SvgImport.PreviewEmpty"];
            RefreshPlainSvgEditor();
            return;
        }
        try
        {
            await CreateExtrudedRegionItemAsync(result, draft.Name, "SVG", false,
                fragment => CadImportProvenance.Attach(fragment, fileName, data),
                CancellationToken.None, null, true);
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException)
        {
            _plainSvgEditor.Status = PlainSvgFailureText(error);
            RefreshPlainSvgEditor();
            return;
        }
        // The name is captured before closing, because closing drops the draft it comes from.
        var createdName = draft.Name;
        ClosePlainSvgEditor();
        _plainSvgEditor.Status = CadTexts.Format("Design.SvgImport.Created", createdName);
        RefreshPlainSvgEditor();
    }

    public bool IsPlantClipOpen => _pclEdit is not null;

    public Guid? PlantClipInstanceId => _pclEdit?.InstanceId;

    internal IReadOnlyDictionary<string, Guid> PlantClipItemIds => _pclItemIds;

    public string? PlantClipFocusRole => _pclFocusRole;

    public Task StartPlantClipAsync(string preset, CancellationToken token = default)
        => StartPlantClipCoreAsync(PlantClipTemplateDefinition.CreatePreset(
            PlantClipTemplateDefinition.PresetIds.Contains(preset) ? preset : "F23-A"),
            null, null, token);

    public Task EditPlantClipAsync(CadPartSetTemplateInstance instance, string? role = null, CancellationToken token = default)
        => StartPlantClipCoreAsync(null, instance, role, token);

    private System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> PlantClipValues()
        => _pclPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);

    private System.Collections.Generic.Dictionary<string, string> PlantClipRawInputs()
    {
        var result = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        // Only fields with a draft error keep their raw typed text; all others are read as parsed
        // values elsewhere.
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

    private void SetPlantClipValues(System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        // The flag suppresses the field-changed handlers while values are pushed into the panel,
        // so programmatic updates are not treated as user edits; the finally clears it even if a
        // setter throws.
        _pclUpdating = true;
        try
        {
            foreach (var (field, value) in values)
            {
                if (!_pclPanel!.Fields.TryGetValue(field, out var panel)) continue;
                var parameter = panel.Parameter;
                switch (value)
                {
                    // Values are only assigned when they differ, so unchanged fields raise no
                    // change notifications.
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
            _pclUpdating = false;
        }
        // Resolution is refreshed after the flag is cleared, once for the whole batch.
        _pclPanel!.RefreshResolution();
    }

    private void PlantClipFieldChanged(object? sender, string field)
    {
        if (_pclUpdating || _pclEdit is null || _pclPanel is null) return;
        // Fire-and-forget; the async handler catches its own expected exceptions and reports them
        // on the panel.
        _ = HandlePlantClipFieldChangedAsync(field, null);
    }

    private void PlantClipStepChanged(string field,
        System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
    {
        if (_pclUpdating || _pclEdit is null || _pclPanel is null) return;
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
            _pclPanel?.SetFailureStatus(error, false);
        }
    }

    private static bool PlantClipSwitchMayConfirm(string field) => field is "style" or "m.src";

    internal static bool IsPlantClipStructuralField(string field) => field is
        "style" or "m.src" or "r.src" or "k.src" or "t.src" or "s.win" or "r.use" or "k.use" or "t.use"
        or "k.cap" or "t.ord" or "r.nn" or "t.pm" or "o.pb" or "o.pc" or "ob.use"
        or "evidence" or "correction";

    private static bool IsPlantClipMultiField(string field) => field is
        "correction" or "style" or "evidence" or "m.src";

    private System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>
        PlantClipInputBeforeClick(System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        // Without a recorded prior input the current values stand in as the baseline.
        var prior = _pclPriorInput ?? values;
        if (_pclQueuedSteps.Count == 0) return prior;
        var contained = new System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(
            prior, StringComparer.Ordinal);
        // Values of steps still queued are laid over the prior input in queue order, so the
        // baseline reflects every click not yet applied, with the latest queued value winning.
        foreach (var queued in _pclQueuedSteps)
        {
            foreach (var (field, value) in queued.Item4) contained[field] = value;
        }
        return contained;
    }

    private bool PlantClipQueueBusy => _pclQueuedSteps.Count > 0 || (_pclStepQueue is { IsCompleted: false });

    private bool PlantClipStepPending(TemplateEditSession<CadPartSetTemplateInstance> edit,
        System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
        => PlantClipQueueBusy || (_pclLastStepStructural && NeedsPlantClipPriorCommit(edit, before));

    private static (System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Before,
        System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Values)
        PlantClipStepChanges(string field,
            System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before,
            System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        var lastBefore = new System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(StringComparer.Ordinal);
        var lastValues = new System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(StringComparer.Ordinal);
        var baseField = PlantClipTemplateDefinition.BaseOf(field);
        // Multi-fields compare every value; an optional field is compared together with its set-id
        // companion; any other field is compared alone.
        var fields = IsPlantClipMultiField(field)
            ? values.Keys
            : (System.Collections.Generic.IEnumerable<string>)(PlantClipTemplateDefinition.IsOptional(baseField)
                ? [baseField, PlantClipTemplateDefinition.SetId(baseField)]
                : [field]);
        foreach (var name in fields)
        {
            if (!before.TryGetValue(name, out var priorValue) || !values.TryGetValue(name, out var current)) continue;
            // The clicked field is always recorded, even when unchanged; other fields only when
            // their value actually differs, and fields missing from either side are skipped.
            if (name == field || !Equals(priorValue, current))
            {
                lastBefore[name] = priorValue;
                lastValues[name] = current;
            }
        }
        return (lastBefore, lastValues);
    }
}
