/*
 * Handles the editor mode switch (Simple, Professional, Assembly) and the shape lists, tabs and
 * selection texts that depend on it. It also provides Simple-mode quarter-turn rotation and the
 * entry points and field-change handling of the emboss tool. Every emboss-tool start goes to
 * StartEmbossToolCoreAsync, with either a value dictionary or an existing instance. Panel field
 * events pass through EmbossToolFieldChanged or EmbossToolStepChanged, and both ignore events
 * while _emtUpdating is set by SetEmbossToolValues. The step helpers work out the before and after
 * values of a step and the input as it stood before any queued steps.
 */
using System.Reflection;
using System.Threading;
using Avalonia.Media;
using Avalonia.Threading;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Microsoft.Extensions.Logging;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Templates;
using PriraFen.Modeling;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using TorviNia.AiClient;
using TorviNia.HostContracts;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private IReadOnlyList<PpTabItem> _editorModeOptions;
    private PpTabItem _selectedEditorMode;

    /// <summary>
    /// Built once, on first read, through ??=, so the labels come from CadTexts as it is at that
    /// first read.
    /// </summary>
    public IReadOnlyList<PpTabItem> EditorModeOptions => _editorModeOptions ??= new[]
    {
        new PpTabItem(CadTexts["Design.Mode.Simple"], Value: "Simple", LocalizationKey: "Design.EditorMode.Simple"),
        new PpTabItem(CadTexts["Design.Mode.Professional"], Value: "Professional", LocalizationKey: "Design.EditorMode.Professional"),
        new PpTabItem(CadTexts["Design.Mode.Assembly"], Value: "Assembly", LocalizationKey: "Design.EditorMode.Assembly")
    };

    public PpTabItem SelectedEditorMode
    {
        get => _selectedEditorMode;
        // The setter never writes _selectedEditorMode itself; assignment is handed to
        // RequestEditorMode.
        set => RequestEditorMode(value);
    }
    /// <summary>
    /// A null mode or a non-string Value counts as Simple, so Simple is the default when nothing is
    /// selected.
    /// </summary>
    public bool IsSimpleEditor => SelectedEditorMode?.Value as string is null or "Simple";
    public bool IsProfessionalEditor => SelectedEditorMode?.Value as string == "Professional";
    public bool IsAssemblyEditor => SelectedEditorMode?.Value as string == "Assembly";
    public string ObjectPanelTitle => CadTexts[IsSimpleEditor ? "Slice.Objects" : "Feature.Tree.Title"];

    public IReadOnlyList<CadShapeOption> VisibleShapeOptions
    {
        get
        {
            // Keeps the order of CadSimpleProfile.ShapeIds; Single throws if any profile id has no
            // matching option or more than one. Other modes then append the remaining options in
            // ShapeOptions order.
            var simple = CadSimpleProfile.ShapeIds.Select(id => ShapeOptions.Single(item => item.DefinitionId == id));
            return IsSimpleEditor
                ? simple.ToArray()
                : simple.Concat(ShapeOptions.Where(item => !CadSimpleProfile.ShapeIds.Contains(item.DefinitionId))).ToArray();
        }
    }

    public bool IsSelectionEmpty => SelectionCount == 0;
    public string SimpleSelectionComposition =>
        $"{CadTexts["ObjectRole.Solid"]} {SelectedObjects.Count(item => item.Role == CadObjectRole.Solid)} · {CadTexts["ObjectRole.Hole"]} {SelectedObjects.Count(item => item.Role == CadObjectRole.Hole)}";
    /// <summary>
    /// Empty unless exactly one object is selected. A hole gets the grouped hint naming the first
    /// group that lists it, or the loose hint if no group does.
    /// </summary>
    public string SimpleObjectRoleHint => IsSingleSelection && SelectedObject is { } item
        ? item.Role == CadObjectRole.Solid
            ? CadTexts["Design.Simple.SolidHint"]
            : _session.Document.Groups.FirstOrDefault(value => value.MemberObjectIds.Contains(item.Id))
                is { } group ? CadTexts.Format("Design.Simple.GroupedHoleHint", group.Name)
                : CadTexts["Design.Simple.LooseHoleHint"]
        : string.Empty;
    /// <summary>
    /// Any() is needed because All() on an empty selection would return true.
    /// </summary>
    public bool IsSimpleHoleOnlyGroup => HasActiveGroup && SelectedObjects.Any()
        && SelectedObjects.All(item => item.Role == CadObjectRole.Hole);

    [RelayCommand]
    private async Task RotateSimpleQuarterTurnAsync(string axis, CancellationToken cancellationToken)
    {
        // The command does nothing outside Simple mode, with a multi-selection or when the
        // inspector cannot be edited.
        if (!IsSimpleEditor || !IsSingleSelection || !CanEditInspector)
        {
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // An unknown axis maps to NaN, so it exits below just as a non-finite current rotation
        // does.
        var value = axis switch
        {
            "X" => RotationX,
            "Y" => RotationY,
            "Z" => RotationZ,
            _ => double.NaN
        };
        if (!double.IsFinite(value))
        {
            return;
        }

        // Adds 90 and wraps into [0, 360); the second modulo handles negative input. For example,
        // 300 gives 390 % 360 = 30, and -100 gives -10, then 350, then 350 % 360 = 350.
        var next = ((value + 90d) % 360d + 360d) % 360d;
        switch (axis)
        {
            case "X": RotationX = next; break;
            case "Y": RotationY = next; break;
            case "Z": RotationZ = next; break;
        }
        // The rotation property is set before the preview so that the preview sees the new angle.
        await PreviewInspectorAsync(cancellationToken);
    }
    public IReadOnlyList<PpTabItem> VisibleLibraryTabs => IsSimpleEditor ? SimpleLibraryTabs : LeftTabOptions;
    /// <summary>
    /// Simple mode hides the tab whose Value is "Scribble".
    /// </summary>
    public IReadOnlyList<PpTabItem> SimpleLibraryTabs => LeftTabOptions
        .Where(item => item.Value?.ToString() != "Scribble")
        .ToArray();
    private void OnSelectedEditorModeChanged(PpTabItem value)
    {
        OnPropertyChanged(nameof(HasSimpleLooseHoles));

        RefreshModeLibraryLabels();
        // Simple mode hides the Scribble tab, so a selected Scribble tab is replaced by the first
        // tab.
        if (IsSimpleEditor && IsScribbleTabSelected)
        {
            SelectedLeftTabOption = LeftTabOptions[0];
        }
        RefreshObjectTree();
    }
    private void RefreshModeLibraryLabels()
    {
        foreach (var item in LeftTabOptions)
        {
            CadDisplayText.RefreshTab(item, CadTexts);
        }
    }
    /// <summary>
    /// The tool counts as open exactly while an edit session object exists.
    /// </summary>
    public bool IsEmbossToolOpen => _emtEdit != null;
    public Guid? EmbossToolInstanceId => _emtEdit?.InstanceId;
    internal IReadOnlyDictionary<string, Guid> EmbossToolItemIds => _emtItemIds;

    /// <summary>
    /// Unknown preset names fall back to "P01".
    /// </summary>
    public Task StartEmbossToolAsync(string preset, CancellationToken token = default)
        => StartEmbossToolCoreAsync(
            EmbossToolTemplateDefinition.CreatePreset(EmbossToolTemplateDefinition.PresetIds.Contains(preset) ? preset : "P01"),
            null,
            token);

    public Task EditEmbossToolAsync(CadPartSetTemplateInstance instance, CancellationToken token = default)
        => StartEmbossToolCoreAsync(null, instance, token);

    internal Task StartEmbossToolWithValuesAsync(
        IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
        => StartEmbossToolCoreAsync(values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal), null, token);

    /// <summary>
    /// Reads the current panel values and requires _emtPanel to be set.
    /// </summary>
    Dictionary<string, TemplateParameterValue> EmbossToolValues()
        => _emtPanel.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);

    /// <summary>
    /// Returns the raw typed text only for fields that currently have a draft error. The dictionary
    /// is empty when there is no session or no panel.
    /// </summary>
    Dictionary<string, string> EmbossToolRawInputs()
    {
        var inputs = new Dictionary<string, string>(StringComparer.Ordinal);
        if (_emtEdit is not { } edit || _emtPanel is not { } panel)
        {
            return inputs;
        }
        foreach (var key in edit.DraftErrors.Keys)
        {
            if (panel.Fields.TryGetValue(key, out var setting) && setting.RawDraftText is { } raw)
            {
                inputs[key] = raw;
            }
        }
        return inputs;
    }

    void SetEmbossToolValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // While this flag is true, EmbossToolFieldChanged and EmbossToolStepChanged ignore the
        // change events these writes raise. The finally block clears it even if a setter throws.
        _emtUpdating = true;
        try
        {
            foreach (var (key, value) in values)
            {
                // Keys with no panel field are skipped.
                if (!_emtPanel.Fields.TryGetValue(key, out var setting))
                {
                    continue;
                }
                var parameter = setting.Parameter;
                switch (value)
                {
                    // Each case writes only when the value differs, so unchanged parameters raise
                    // no change. Integers go into NumericValue as well, and value types that match
                    // no case are ignored.
                    case TemplateNumberValue number when parameter.NumericValue != number.Value:
                        parameter.NumericValue = number.Value;
                        break;
                    case TemplateIntegerValue integer when parameter.NumericValue != integer.Value:
                        parameter.NumericValue = integer.Value;
                        break;
                    case TemplateTextValue text when parameter.TextValue != text.Value:
                        parameter.TextValue = text.Value;
                        break;
                    case TemplateEnumValue option when parameter.SelectedOption != option.Value:
                        parameter.SelectedOption = option.Value;
                        break;
                    case TemplateBooleanValue flag when parameter.BooleanValue != flag.Value:
                        parameter.BooleanValue = flag.Value;
                        break;
                }
            }
        }
        finally
        {
            _emtUpdating = false;
        }
        // The resolution is refreshed once, after all writes and after the guard is cleared, and
        // then the 2D view is synced with the draft.
        _emtPanel.RefreshResolution();
        SyncEmbossTool2DWithDraft();
    }

    void EmbossToolFieldChanged(object sender, string field)
    {
        if (_emtUpdating || _emtEdit is null || _emtPanel is null)
        {
            return;
        }
        // For show toggles, the section name is the part of the key before its first '.', and a
        // missing flag reads as false. The status is passed as a delegate, not a fixed string.
        if (EmbossToolTemplateDefinition.ShowKeys.Contains(field))
        {
            EmbossToolShowChanged();
            var line = EmbossToolParameterResolver.ShowSwitchLine(
                field.Split('.')[0],
                EmbossToolParameterResolver.Flag(EmbossToolValues(), field, false));
            _emtPanel.SetLocalizedStatus(() => EmbossToolArgumentText(line));
            return;
        }
        // A style change with existing 2D content takes the 2D switch path instead of the normal
        // handler; both tasks are discarded, not awaited.
        if (field == "style" && EmbossTool2DHasContent)
        {
            _ = SwitchEmbossToolStructureThrough2DAsync();
            return;
        }
        _ = HandleEmbossToolFieldChangedAsync(field);
    }

    void EmbossToolStepChanged(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_emtUpdating || _emtEdit is null || _emtPanel is null)
        {
            return;
        }
        // Step events carry the values from before the click so the handler can tell what changed.
        _ = HandleEmbossToolFieldChangedAsync(field, before);
    }

    async Task HandleEmbossToolFieldChangedAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue> clickBefore = null)
    {
        try
        {
            await HandleEmbossToolFieldCoreAsync(field, clickBefore);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            _emtPanel?.SetFailureStatus(ex, false);
        }
    }
    private static bool EmbossToolSwitchMayConfirm(string field) => EmbossToolSwitchFields.Contains(field);

    /// <summary>
    /// Structural fields are the switch fields plus the fixed list of keys below.
    /// </summary>
    internal static bool IsEmbossToolStructuralField(string field)
        => EmbossToolSwitchFields.Contains(field) || field switch
        {
            "shape" or "preset" or "correction" or "evidence" or "import"
            or "t1.f" or "t1.al" or "t2.f" or "t2.al" or "ar.clip"
            or "hw.use" or "hw.src" or "hw.dir" or "mt.use" or "mt.src" or "sp.use" or "sp.src" or "ob.use" or "ob.src" or "mv.proc" or "mv.rkm" or "tr.use" or "tr.keep" or "out.pose" or "pr.mat" or "out.rp" or "out.yp" or "graphic" or "content" => true,
            _ => false,
        };

    /// <summary>
    /// For these fields, EmbossToolStepChanges compares every value key, not only the changed
    /// field.
    /// </summary>
    static bool IsEmbossToolMultiField(string field)
        => field is "correction" or "evidence" or "preset" or "import" or "graphic" or "content" or "shape";

    Dictionary<string, TemplateParameterValue> EmbossToolInputBeforeClick(Dictionary<string, TemplateParameterValue> values)
    {
        // The base is the prior committed input if there is one, otherwise the current values. It
        // is returned as the same instance when nothing is queued.
        var committed = _emtPriorInput ?? values;
        if (_emtQueuedSteps.Count == 0)
        {
            return committed;
        }
        var input = committed.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
        // Queued steps are applied in queue order, so a later step overrides an earlier one on the
        // same field.
        foreach (var (_, _, _, after) in _emtQueuedSteps)
        {
            foreach ((var field, var value) in after)
            {
                input[field] = value;
            }
        }
        return input;
    }

    bool EmbossToolQueueBusy
    {
        get
        {
            if (_emtQueuedSteps.Count > 0)
            {
                return true;
            }
            var queue = _emtStepQueue;
            // The queue is busy if steps are waiting or if the queue task has not completed yet.
            return queue is not null && !queue.IsCompleted;
        }
    }

    bool EmbossToolStepPending(TemplateEditSession<CadPartSetTemplateInstance> edit, IReadOnlyDictionary<string, TemplateParameterValue> before)
        => EmbossToolQueueBusy || _emtLastStepStructural && NeedsEmbossToolPriorCommit(edit, before);

    static (Dictionary<string, TemplateParameterValue> Input, Dictionary<string, TemplateParameterValue> After) EmbossToolStepChanges(
        string field, IReadOnlyDictionary<string, TemplateParameterValue> before, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var input = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var after = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var baseField = EmbossToolTemplateDefinition.BaseOf(field);
        // Multi fields compare all keys. For an optional base field, both the base field and its
        // set id are compared. Otherwise only the field itself is compared.
        IEnumerable<string> changedFields = IsEmbossToolMultiField(field)
            ? values.Keys
            : EmbossToolTemplateDefinition.IsOptional(baseField)
                ? new[] { baseField, EmbossToolTemplateDefinition.SetId(baseField) }
                : new[] { field };
        foreach (var key in changedFields)
        {
            // A key is recorded only when it exists in both dictionaries. The clicked field is
            // always recorded, even if unchanged; other keys are recorded only when their value
            // differs.
            if (before.TryGetValue(key, out var old) && values.TryGetValue(key, out var value) && (key == field || !Equals(old, value)))
            {
                input[key] = old;
                after[key] = value;
            }
        }
        return (input, after);
    }
}
