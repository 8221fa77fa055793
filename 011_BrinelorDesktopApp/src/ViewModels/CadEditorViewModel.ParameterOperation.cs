/*
 * Backs a CAD editor's output preview, its parameter-operation dialog and its pattern-coaster
 * template panel. The output preview records which project and load generation opened it, so it
 * can close itself once a different project or a reload takes over. The parameter dialog captures
 * a commit baseline when it opens, sends the chosen operation to the session with that baseline,
 * then recaptures it so the next apply starts from the updated document. Pattern-coaster helpers
 * copy values between the template panel and dictionaries, mute field events while values are
 * written back, and work out before/after maps for each edited step.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Brinelor.Desktop.AiCad;
using TorviNia.AiClient;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private (Guid Project, long Generation)? _cadOutputOwnerProject;
    private CadCommitBaseline _parameterOperationBaseline;
    private Task? _pcoStepQueue;
    private bool _pcoLastStepStructural;
    private bool _pcoUpdating;

    /// <summary>
    /// Returns one color-change height for all prepared items, or a "mixed" hint. With several
    /// items, each item's absolute boundary is its lowest vertex Z plus its hint height. If the
    /// boundaries agree within 0.001, the result is measured from the lowest vertex of all items
    /// and rounded to 4 places. For example, A (bottom 0, height 2) and B (bottom 1, height 1) both
    /// give a boundary of 2, so the result is 2. If B's height were 1.5, the result would be mixed.
    /// </summary>
    internal static CadSliceColorChangeHint? MergedColorChangeHint(IReadOnlyList<DesktopDesignItemMesh> prepared, IReadOnlyDictionary<Guid, CadSliceColorChangeHint> hints)
    {
        if (hints.Count == 0) return null;
        if (prepared.Count == 1) return hints.GetValueOrDefault(prepared[0].ItemId);
        // True for any item with no hint or a hint whose Height is null. Past this check, the
        // Height! dereferences below are guaranteed.
        if (prepared.Any(item => hints.GetValueOrDefault(item.ItemId) is not { Height: not null })) return new(null, "Cad.Output.ColorChange.Mixed");
        var lowest = prepared.Min(item => item.Mesh.Vertices.Min(v => v.Position.Z));
        var boundaries = prepared.Select(item => item.Mesh.Vertices.Min(v => v.Position.Z) + hints[item.ItemId].Height!.Value).ToArray();
        return boundaries.Max() - boundaries.Min() <= 0.001 ? new(Math.Round(boundaries[0] - lowest, 4), null) : new(null, "Cad.Output.ColorChange.Mixed");
    }
    (string Main, string Accent) AccentPartNames => (CadTexts["Cad.Output.Accent.MainPart"], CadTexts["Cad.Output.Accent.AccentPart"]);
    public bool IsCadSliceOutput => CurrentCadOutputIntent == CadOutputIntent.SendToSlice;
    /// <summary>
    /// Empty unless the output goes to slicing and the task name is blank; only that case needs a
    /// name.
    /// </summary>
    public string CadOutputTaskNameError => !IsCadSliceOutput || !string.IsNullOrWhiteSpace(CadOutputTaskName) ? string.Empty : CadTexts["Design.Output.TaskName.Required"];
    public bool CanConfirmNamedCadOutputPreview => CanConfirmCadOutputPreview && CadOutputTaskNameError.Length == 0;
    private string EffectiveCadOutputTaskName => DesktopMultiItemOutput.SafeFileStem(CadOutputTaskName);
    private (Guid Project, long Generation) CadProjectOwner => (_session.Document.ProjectId, _session.ProjectLoadGeneration);
    /// <summary>
    /// These properties are computed, so they raise no change events themselves; the notifications
    /// below refresh the bindings after the intent or name changes.
    /// </summary>
    private void InitializeCadOutputName(CadOutputIntent intent, bool opening)
    {
        // The load generation is stored with the project id, so reloading the same project still
        // counts as a replaced owner.
        if (opening) _cadOutputOwnerProject = (_session.Document.ProjectId, _session.ProjectLoadGeneration);
        if (opening && intent == CadOutputIntent.SendToSlice) CadOutputTaskName = _session.ProjectName;
        OnPropertyChanged(nameof(IsCadSliceOutput)); OnPropertyChanged(nameof(IsCadOutputProjectUnsaved));
        OnPropertyChanged(nameof(CadOutputTaskNameError)); OnPropertyChanged(nameof(CanConfirmNamedCadOutputPreview));
    }
    private bool CloseCadOutputPreviewForReplacedProject()
    {
        // Returns false when no preview owner is recorded or the session still holds the same
        // project and load generation; otherwise it closes the preview and returns true.
        if (_cadOutputOwnerProject is not { } owner || (owner.Project == _session.Document.ProjectId && owner.Generation == _session.ProjectLoadGeneration)) return false;
        CloseCadOutputPreview(); return true;
    }
    /// <summary>
    /// Rebuilt on every read. Entry 0 (set source parameter) is the default that
    /// OpenParameterOperation selects.
    /// </summary>
    public IReadOnlyList<CadParameterOperationChoice> ParameterOperations => [new("set_source_parameter", CadTexts["Design.ParameterOperation.Source"]), new("set_direct_override", CadTexts["Design.ParameterOperation.Override"]), new("clear_direct_override", CadTexts["Design.ParameterOperation.Clear"]), new("rebind_parameter", CadTexts["Design.ParameterOperation.Rebind"])];
    /// <summary>
    /// Each target is labelled "object name · property path"; the list is empty while no parameter
    /// is selected.
    /// </summary>
    public IReadOnlyList<CadParameterTargetChoice> ParameterTargets => OperationParameter is { } parameter ? CadDesignPatchFactory.Targets(_session.Document, parameter.Definition.Id).Select(target => new CadParameterTargetChoice(target, _session.Document.GetRequiredObject(target.ObjectId).Name + " · " + target.PropertyPath)).ToArray() : [];
    /// <summary>
    /// Rebind candidates exclude the parameter itself and keep only parameters with the same unit.
    /// </summary>
    public IReadOnlyList<CadFeatureParameterItem> RebindSources => [.. DesignParameters.Where(x => x.Definition.Id != OperationParameter?.Definition.Id && x.Definition.Unit == OperationParameter?.Definition.Unit)];
    public bool ParameterOperationNeedsValue => ParameterOperation?.Id is "set_source_parameter" or "set_direct_override";
    public bool ParameterOperationNeedsSource => ParameterOperation?.Id == "rebind_parameter";
    /// <summary>
    /// The parameter must still appear as editable among the resolved cards, not just be selected.
    /// A rebind also needs a source.
    /// </summary>
    public bool CanApplyParameterOperation => !IsBusy && OperationParameter is { } parameter && ResolveDesignParameterCards().Any(x => x.Definition.Id == parameter.Definition.Id && x.IsEditable) && ParameterTarget is not null && ParameterOperation is not null && (!ParameterOperationNeedsSource || RebindSource is not null);
    [RelayCommand]
    private void OpenParameterOperation(CadFeatureParameterItem? item)
    {
        if (!CanEditActiveDocument) return;
        // This baseline travels with the next apply call.
        _parameterOperationBaseline = CadCommitBaseline.Capture(_session.Document);
        // OperationParameter is set before the refresh because the refresh derives the targets,
        // the rebind sources and the prefilled value from it.
        ParameterOperationError = ""; ParameterOperationResult = ""; OperationParameter = item ?? DesignParameters.FirstOrDefault(); RefreshParameterOperation(); ParameterOperation = ParameterOperations[0]; IsParameterOperationOpen = true;
    }
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ApplyParameterOperationAsync(CancellationToken cancellationToken)
    {
        if (!CanApplyParameterOperation || OperationParameter is not { } parameter || ParameterTarget is not { } target || ParameterOperation is not { } operation) return;
        ParameterOperationError = ""; ParameterOperationResult = "";
        // The value is parsed in the current culture, which matches the "G" formatting used in
        // RefreshParameterOperation. Text that does not parse, and NaN or infinity, give the range
        // error before anything is sent.
        if (ParameterOperationNeedsValue && (!double.TryParse(ParameterOperationValue, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) || !double.IsFinite(double.Parse(ParameterOperationValue!, CultureInfo.CurrentCulture)))) { ParameterOperationError = CadTexts["Design.Value.Range"]; return; }
        IsBusy = true;
        try
        {
            // A value is passed only for the set operations and a source only for a rebind;
            // otherwise null.
            var result = await _session.ApplyDesignParameterOperationAsync(parameter.Definition.Id, target.Target, operation.Id, ParameterOperationNeedsValue ? double.Parse(ParameterOperationValue!, CultureInfo.CurrentCulture) : null, ParameterOperationNeedsSource ? RebindSource?.Definition.Id : null, cancellationToken, _parameterOperationBaseline);
            // The baseline is recaptured only after success, so a failed or cancelled apply keeps
            // the previous baseline.
            _parameterOperationBaseline = CadCommitBaseline.Capture(_session.Document);
            // If any change reports masked_by_override, the user sees the masked message instead
            // of plain success.
            ParameterOperationResult = CadTexts[Enumerable.Any(result.Changes, x => x.EffectStatus == "masked_by_override") ? "Design.ParameterOperation.Masked" : "Design.ParameterOperation.Done"];
            RefreshParameterOperation();
        }
        catch (OperationCanceledException) { ParameterOperationResult = CadTexts["Design.Dsl.Cancelled"]; }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException) { ParameterOperationError = ex.Message; }
        finally { IsBusy = false; NotifyStateProperties(); NotifyParameterOperation(); }
    }
    [RelayCommand]
    private void CloseParameterOperation()
    {
        // Cancels an apply that is still running before the dialog hides.
        ApplyParameterOperationCommand.Cancel();
        IsParameterOperationOpen = false;
    }
    private void RefreshParameterOperation()
    {
        // Targets and rebind source reset to their first entries. The value box is prefilled with
        // the parameter's current document value.
        ParameterTarget = ParameterTargets.FirstOrDefault(); RebindSource = RebindSources.FirstOrDefault(); ParameterOperationValue = OperationParameter is { } parameter ? CadDesignParameterEditor.Read(_session.Document, parameter.Definition.Id).ToString("G", CultureInfo.CurrentCulture) : ""; OnPropertyChanged(nameof(ParameterTargets)); OnPropertyChanged(nameof(RebindSources)); NotifyParameterOperation();
    }
    private void NotifyParameterOperation() { OnPropertyChanged(nameof(ParameterOperationNeedsValue)); OnPropertyChanged(nameof(ParameterOperationNeedsSource)); OnPropertyChanged(nameof(CanApplyParameterOperation)); }
    public bool IsPatternCoasterOpen => _pcoEdit is not null;
    public Guid? PatternCoasterInstanceId => _pcoEdit?.InstanceId;
    internal IReadOnlyDictionary<string, Guid>? PatternCoasterItemIds => _pcoItemIds;
    public string? PatternCoasterFocusRole => _pcoFocusRole;
    /// <summary>
    /// An unknown preset id falls back to "F27-A". A new coaster passes no instance or role.
    /// </summary>
    public Task StartPatternCoasterAsync(string preset, CancellationToken token = default)
        => StartPatternCoasterCoreAsync(PatternCoasterTemplateDefinition.CreatePreset(PatternCoasterTemplateDefinition.PresetIds.Contains(preset) ? preset : "F27-A"), null, null, token);
    public Task EditPatternCoasterAsync(CadPartSetTemplateInstance instance, string? role = null, CancellationToken token = default)
        => StartPatternCoasterCoreAsync(null, instance, role, token);
    /// <summary>
    /// Snapshot of every panel field as a contract value, keyed ordinally; requires the panel to
    /// exist.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> PatternCoasterValues() => _pcoPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
    /// <summary>
    /// Keeps the raw typed text only for fields the edit session lists under draft errors, so
    /// invalid input can be carried along. The result is empty when no edit or panel is open.
    /// </summary>
    private Dictionary<string, string> PatternCoasterRawInputs()
    {
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        if (_pcoEdit is not { } edit || _pcoPanel is not { } panel) return raw;
        foreach (var name in edit.DraftErrors.Keys)
            if (panel.Fields.TryGetValue(name, out var field) && field.RawDraftText is { } text) raw[name] = text;
        return raw;
    }
    private void SetPatternCoasterValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The flag makes PatternCoasterFieldChanged and PatternCoasterStepChanged ignore the
        // events raised by the setters below. Without it, writing back values would trigger new
        // steps. The finally block clears it even if a setter throws.
        _pcoUpdating = true;
        try
        {
            foreach (var (name, value) in values)
                if (_pcoPanel!.Fields.TryGetValue(name, out var field))
                {
                    var p = field.Parameter;
                    switch (value)
                    {
                        // Each setter runs only when the value differs, so unchanged fields raise
                        // no change. Names missing from the panel are skipped.
                        case TemplateNumberValue n: if (p.NumericValue != n.Value) p.NumericValue = n.Value; break;
                        case TemplateIntegerValue i: if (p.NumericValue != i.Value) p.NumericValue = i.Value; break;
                        case TemplateTextValue t: if (p.TextValue != t.Value) p.TextValue = t.Value; break;
                        case TemplateEnumValue e: if (p.SelectedOption != e.Value) p.SelectedOption = e.Value; break;
                        case TemplateBooleanValue b: if (p.BooleanValue != b.Value) p.BooleanValue = b.Value; break;
                    }
                }
        }
        finally { _pcoUpdating = false; }
        // Resolution is refreshed once, after all values are in place.
        _pcoPanel!.RefreshResolution();
    }
    private void PatternCoasterFieldChanged(object? sender, string field)
    { if (!_pcoUpdating && _pcoEdit is not null && _pcoPanel is not null) _ = HandlePatternCoasterFieldChangedAsync(field); }
    private void PatternCoasterStepChanged(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    { if (!_pcoUpdating && _pcoEdit is not null && _pcoPanel is not null) _ = HandlePatternCoasterFieldChangedAsync(field, before); }
    private async Task HandlePatternCoasterFieldChangedAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // Template errors of these types are shown on the panel as a failure status instead of
        // leaving the event handler.
        try { await HandlePatternCoasterFieldCoreAsync(field, clickBefore); }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        { _pcoPanel?.SetFailureStatus(ex, false); }
    }
    private static bool PatternCoasterSwitchMayConfirm(string field) => PatternCoasterParameterResolver.DimensionKeys.Contains(field);
    internal static bool IsPatternCoasterStructuralField(string field) => field switch
    {
        "sh" or "sec" or "b.lock" or "pt.pos" or "pt.src" or "cu.src" or "import"
            or "cu.use" or "cu.cav" or "preset" or "pt.mode" or "dt.path" or "pt.unit"
            or "cu.show" or "cu.kind" or "q.src" or "out.pose" or "evidence" or "correction" => true,
        _ => false
    };
    private static bool IsPatternCoasterMultiField(string field)
        => field is "correction" or "evidence" or "preset" or "import" or "linked";
    private Dictionary<string, TemplateParameterValue> PatternCoasterInputBeforeClick(Dictionary<string, TemplateParameterValue> values)
    {
        // Starts from the prior input, or from the current values if there is none. Each queued
        // step's Item4 map is then laid over it in queue order, so later steps win. With an empty
        // queue the base map itself is returned, not a copy.
        var base0 = _pcoPriorInput ?? values;
        if (_pcoQueuedSteps.Count == 0) return base0;
        var merged = new Dictionary<string, TemplateParameterValue>(base0, StringComparer.Ordinal);
        foreach (var step in _pcoQueuedSteps)
            foreach (var (k, v) in step.Item4)
                merged[k] = v;
        return merged;
    }
    /// <summary>
    /// Busy while steps wait in the queue or the running step task has not completed.
    /// </summary>
    private bool PatternCoasterQueueBusy => _pcoQueuedSteps.Count > 0
        || _pcoStepQueue is { IsCompleted: false };
    private bool PatternCoasterStepPending(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
        => PatternCoasterQueueBusy
           || (_pcoLastStepStructural && NeedsPatternCoasterPriorCommit(edit, before));
    private static (Dictionary<string, TemplateParameterValue> Input, Dictionary<string, TemplateParameterValue> Values)
        PatternCoasterStepChanges(string field, IReadOnlyDictionary<string, TemplateParameterValue> before, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var input = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var result = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        // For multi fields and the two base dimensions b.W and b.L, every key is compared. An
        // optional field compares its base key and that base's set flag; any other field compares
        // only itself.
        bool multi = IsPatternCoasterMultiField(field) || field is "b.W" or "b.L";
        IEnumerable<string> keys = multi ? values.Keys
            : PatternCoasterTemplateDefinition.IsOptional(PatternCoasterTemplateDefinition.BaseOf(field))
                ? [PatternCoasterTemplateDefinition.BaseOf(field), PatternCoasterTemplateDefinition.SetId(PatternCoasterTemplateDefinition.BaseOf(field))]
                : [field];
        foreach (var key in keys)
            if (before.TryGetValue(key, out var old) && values.TryGetValue(key, out var now)
                && (key == field || !Equals(old, now)))
            { input[key] = old; result[key] = now; }
        return (input, result);
    }
}
