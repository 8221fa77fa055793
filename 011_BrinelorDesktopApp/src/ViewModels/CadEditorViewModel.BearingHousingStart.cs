using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    // The settings panel of the open bearing-housing edit.
    private TemplateSettingsViewModel? _brhPanel;

    // The serial queue of settling per-field steps.
    private Task? _brhStepQueue;

    // Whether the last committed/queued step was one the geometry weighs in on.
    private bool _brhLastStepStructural;

    private bool _brhUpdating;

    // Cached fix evaluation and the key it was computed for.
    private string? _brhEvalKey;

    /// <summary>Current working-instance id (null when no bearing-housing edit is open).</summary>
    public Guid? BearingHousingInstanceId => _brhEdit?.InstanceId;

    internal IReadOnlyDictionary<string, Guid>? BearingHousingItemIds => _brhItemIds;
    internal IBearingFitProfileSource? BearingHousingFitSource => _brhFitSource;

    /// <summary>
    /// Attaches the fit-profile source and drops cached profiles and evaluations.
    /// </summary>
    public void AttachBearingFitProfiles(IBearingFitProfileSource source)
    {
        _brhFitSource = source ?? throw new ArgumentNullException(nameof(source));
        _brhProfiles.Clear();
        _brhEvalCache.Clear();
        _brhEvalOrder.Clear();
        _brhFixes = null;
        _brhEvalKey = null;
        if (_brhPanel is { } panel)
        {
            panel.RefreshResolution();
            RefreshBearingHousingPanel();
        }
    }

    /// <summary>
    /// Enter the bearing-housing parameter-input mode from a preset
    /// (unknown presets fall back to "A").
    /// </summary>
    public Task StartBearingHousingAsync(string preset, CancellationToken token = default)
    {
        var values = BearingHousingTemplateDefinition.CreatePreset(
            BearingHousingTemplateDefinition.PresetIds.Contains(preset) ? preset : "A");
        return StartBearingHousingCoreAsync(values, null, token);
    }

    /// <summary>
    /// Edit an existing committed bearing-housing record from its stored parameters.
    /// </summary>
    public Task EditBearingHousingAsync(CadPartSetTemplateInstance instance,
        CancellationToken token = default)
        => StartBearingHousingCoreAsync(null, instance, token);

    // Enter with the given values seeded as input fields.
    internal Task StartBearingHousingWithValuesAsync(
        IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
        => StartBearingHousingCoreAsync(values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal), null, token);

    // Settings-panel inventory round trip: stored value → panel display value.
    // Optional millimetre fields are the template's charter optionality: an
    // empty entry is NOT zero — the parameter re-enters as its published
    // optional NaN disable / neutral value, so it never reads as a negative
    // millimetre to the resolver or the builders.
    private Dictionary<string, TemplateParameterValue> BearingHousingPanelValues(
        IReadOnlyDictionary<string, TemplateParameterValue> source)
    {
        var known = BearingHousingTemplateDefinition.Definition.Parameters.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        // Rebuilt on every call: fields the definition does not know are split off here and
        // appended again on the way out, so unknown stored entries are carried unchanged.
        _brhExtras = source.Where(p => !known.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var values = source.Where(p => known.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var baseValues = BearingHousingTemplateDefinition.CreateBase();
        foreach (var descriptor in BearingHousingTemplateDefinition.Definition.Parameters)
        {
            if (!values.ContainsKey(descriptor.Id))
            {
                // A missing optional millimetre field re-enters as NaN (neutral), while other
                // missing fields take the base value, then the descriptor default.
                values[descriptor.Id] =
                    BearingHousingTemplateDefinition.OptionalNumberKeys.Contains(descriptor.Id)
                        ? new TemplateNumberValue(double.NaN)
                        : baseValues.TryGetValue(descriptor.Id, out var value) ? value : descriptor.DefaultValue;
            }
        }
        return values;
    }

    private Dictionary<string, TemplateParameterValue> BearingHousingFromPanel(
        IReadOnlyDictionary<string, TemplateParameterValue> panel)
    {
        var values = new Dictionary<string, TemplateParameterValue>(panel, StringComparer.Ordinal);
        foreach (var key in BearingHousingTemplateDefinition.OptionalNumberKeys)
        {
            // A non-finite optional number is the neutral form of an empty entry; it is removed so
            // the stored record omits the field instead of holding NaN.
            if (values.TryGetValue(key, out var value)
                && value is TemplateNumberValue number && !double.IsFinite(number.Value))
            {
                values.Remove(key);
            }
        }
        // Extras are written last, so an extra sharing a key with a panel field replaces the panel
        // value.
        foreach (var extra in _brhExtras!)
        {
            values[extra.Key] = extra.Value;
        }
        return values;
    }

    private Dictionary<string, TemplateParameterValue> BearingHousingValues()
        => BearingHousingFromPanel(_brhPanel!.Fields.ToDictionary(
            p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal));

    private Dictionary<string, string> BearingHousingRawInputs()
    {
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        if (_brhEdit is null || _brhPanel is null)
        {
            return raw;
        }
        // Only fields with a draft error contribute their raw text; an open edit with no errors
        // yields an empty map, as does no open edit.
        foreach (var fieldId in _brhEdit.DraftErrors.Keys)
        {
            if (_brhPanel.Fields.TryGetValue(fieldId, out var field) && field.RawDraftText is { } text)
            {
                raw[fieldId] = text;
            }
        }
        return raw;
    }

    private void SetBearingHousingValues(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Suppresses BearingHousingFieldChanged and BearingHousingStepChanged while values are
        // pushed into the panel, so programmatic writes never queue steps of their own; the
        // finally clears it even when a setter throws.
        _brhUpdating = true;
        try
        {
            foreach (var (key, value) in values)
            {
                if (!_brhPanel!.Fields.TryGetValue(key, out var field))
                {
                    // Keys the panel has no field for are kept as stored extras rather than
                    // dropped, so they survive the round trip back through
                    // BearingHousingFromPanel.
                    _brhExtras![key] = value;
                    continue;
                }
                var parameter = field.Parameter;
                switch (value)
                {
                    case TemplateNumberValue number:
                        // A NaN stored value over a NaN parameter is left alone: NaN != NaN is
                        // always true, so without this guard every apply would rewrite the field
                        // and raise a change.
                        if (!(double.IsNaN(number.Value) && double.IsNaN(parameter.NumericValue))
                            && parameter.NumericValue != number.Value)
                        {
                            parameter.NumericValue = number.Value;
                        }
                        break;
                    case TemplateIntegerValue integer:
                        if (parameter.NumericValue != integer.Value)
                        {
                            parameter.NumericValue = integer.Value;
                        }
                        break;
                    case TemplateTextValue text:
                        if (parameter.TextValue != text.Value)
                        {
                            parameter.TextValue = text.Value;
                        }
                        break;
                    case TemplateEnumValue option:
                        if (parameter.SelectedOption != option.Value)
                        {
                            parameter.SelectedOption = option.Value;
                        }
                        break;
                    case TemplateBooleanValue flag:
                        if (parameter.BooleanValue != flag.Value)
                        {
                            parameter.BooleanValue = flag.Value;
                        }
                        break;
                }
            }
        }
        finally
        {
            _brhUpdating = false;
        }
        // Resolution is refreshed once after the whole batch, outside the suppression window,
        // instead of once per field.
        _brhPanel!.RefreshResolution();
    }

    // Whole-batch apply: absent optional millimetre fields become neutral and
    // stored extras the batch no longer carries are dropped.
    private void SetBearingHousingWholeValues(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var applied = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        // Optional millimetre fields neither zero nor absent: a missing entry
        // (legacy blueprint/preset payload) already means neutral.
        foreach (var key in BearingHousingTemplateDefinition.OptionalNumberKeys)
        {
            // TryAdd keeps any value the batch does carry; only absent optional keys are forced to
            // NaN so an earlier value does not linger in the panel.
            applied.TryAdd(key, new TemplateNumberValue(double.NaN));
        }
        // Drop stored extras the new batch does not carry.
        foreach (var key in _brhExtras!.Keys.Where(k => !values.ContainsKey(k)).ToArray())
        {
            _brhExtras.Remove(key);
        }
        SetBearingHousingValues(applied);
    }

    private void BearingHousingFieldChanged(object? sender, string field)
    {
        if (_brhUpdating || _brhEdit is null || _brhPanel is null)
        {
            return;
        }
        // The snapshot is taken before the record is revised so that linked changes compare the
        // pre-edit state with the post-edit panel values.
        var clickBefore = BearingHousingValues();
        ReviseBearingHousingRecordContent(field);
        // Fire-and-forget: expected failures are caught inside the handler and shown on the panel;
        // other exceptions are not caught there.
        _ = HandleBearingHousingFieldChangedAsync(field, null,
            BearingHousingLinkedChanges(field, clickBefore));
    }

    // Other fields whose values changed alongside the edited field, with their
    // previous values (null when a field was absent before; null set when none).
    private IReadOnlyDictionary<string, TemplateParameterValue>? BearingHousingLinkedChanges(
        string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        var after = BearingHousingValues();
        var changed = new Dictionary<string, TemplateParameterValue?>(StringComparer.Ordinal);
        foreach (var key in before.Keys.Union(after.Keys, StringComparer.Ordinal))
        {
            if (key == field)
            {
                continue;
            }
            var hadValue = before.TryGetValue(key, out var beforeValue);
            if (!after.TryGetValue(key, out var afterValue))
            {
                // A key present before but gone after records its earlier value; a key new after
                // records null, so null means "was absent".
                changed[key] = hadValue ? beforeValue : null;
            }
            else if (!hadValue || !Equals(beforeValue, afterValue))
            {
                changed[key] = hadValue ? beforeValue : null;
            }
        }
        // Returns null rather than an empty map when only the edited field changed.
        return changed.Count == 0 ? null : changed;
    }

    private void BearingHousingStepChanged(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_brhUpdating || _brhEdit is null || _brhPanel is null)
        {
            return;
        }
        _ = HandleBearingHousingFieldChangedAsync(field, before);
    }

    // Handles a field change; expected failures are shown on the settings panel.
    private async Task HandleBearingHousingFieldChangedAsync(string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null,
        IReadOnlyDictionary<string, TemplateParameterValue>? linked = null)
    {
        try
        {
            await HandleBearingHousingFieldCoreAsync(field, clickBefore, linked);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException
            or ArgumentException or NotSupportedException)
        {
            _brhPanel?.SetFailureStatus(exception);
        }
    }

    private static bool BearingHousingSwitchMayConfirm(string field)
        => BearingHousingSwitchFields.Contains(field);

    /// <summary>
    /// Structural fields are those whose change alters geometric constraints; the switch keys are
    /// listed here along with the named fields.
    /// </summary>
    internal static bool IsBearingHousingStructuralField(string field)
        => BearingHousingSwitchFields.Contains(field)
            || BearingHousingParameterResolver.UseSwitchKeys.Contains(field)
            || field is "spec.ref" or "proc.mat" or "proc.dev" or "out.body"
                or "evidence" or "j03.ref" or "brg.src" or "out.ret" or "out.cap"
                or "brg.cr.src" or "brg.cr.out" or "brg.cf.src" or "brg.cf.out"
                or "correction" or "preset" or "device" or "scene"
                or "dimension" or "tolerance"; // 차원·위치·공차 규칙 변경은 기하 구속을 바꾼다

    private static bool IsBearingHousingMultiField(string field)
        => field is "correction" or "evidence" or "preset" or "device" or "scene"
            or "dimension" or "tolerance";

    // The parameter set from before the click, carried across immediate
    // input triggers.
    private Dictionary<string, TemplateParameterValue>? _brhPriorInput;

    // Values as of the last queued per-field step (null → use values).
    private Dictionary<string, TemplateParameterValue> BearingHousingInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        var basis = _brhPriorInput ?? values;
        // With no queued steps the basis is returned as is, without copying.
        if (_brhQueuedSteps.Count == 0)
        {
            return basis;
        }
        var adjusted = new Dictionary<string, TemplateParameterValue>(basis, StringComparer.Ordinal);
        // Queued steps are overlaid in queue order, so a later step's value for a key wins, e.g.
        // two queued writes of a width leave the second one.
        foreach (var (_, _, _, stepAfter) in _brhQueuedSteps)
        {
            foreach (var (key, value) in stepAfter)
            {
                adjusted[key] = value;
            }
        }
        return adjusted;
    }

    // Whether per-field steps are still queued or the step queue is still running.
    private bool BearingHousingQueueBusy => _brhQueuedSteps.Count > 0
        || (_brhStepQueue is { IsCompleted: false });

    // Whether queued steps or a trailing structural commit are still pending.
    private bool BearingHousingStepPending(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
        => BearingHousingQueueBusy
            || _brhLastStepStructural && NeedsBearingHousingPriorCommit(edit, before);

    // Single-field steps record only their own field's change; multi-field
    // steps restate every differing value.
    private static (Dictionary<string, TemplateParameterValue> Before,
        Dictionary<string, TemplateParameterValue> After) BearingHousingStepChanges(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var shownBefore = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var applied = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        // A multi-field step walks every key on either side; any other step looks only at its own
        // field, whatever else changed.
        IEnumerable<string> keys = IsBearingHousingMultiField(field)
            ? values.Keys.Union(before.Keys, StringComparer.Ordinal)
            : [field];
        foreach (var key in keys)
        {
            var hadBefore = before.TryGetValue(key, out var beforeValue);
            var hadValue = values.TryGetValue(key, out var value);
            if (!hadBefore && !hadValue)
            {
                continue;
            }
            // Unchanged keys are skipped, but the edited field itself is always recorded, even
            // when its value is equal before and after.
            if (hadBefore && hadValue && key != field && Equals(beforeValue, value))
            {
                continue;
            }
            // Before and after are filled independently, so a key added or removed by the step
            // appears on only one side.
            if (hadBefore)
            {
                shownBefore[key] = beforeValue!;
            }
            if (hadValue)
            {
                applied[key] = value!;
            }
        }
        return (shownBefore, applied);
    }
}
