/*
 * Drives the knob-pull template editor. A preset or an existing instance opens an edit session
 * (_kplEdit) whose parameters live in the panel fields (_kplPanel). Field and spinner-step events
 * from the panel go to an async handler, which reports expected failures on the panel, unless
 * _kplUpdating suppresses them. Values written back from the session go through SetKnobPullValues,
 * which raises that flag so the writes do not re-enter the handler. Queued spinner steps and a
 * prior-input snapshot are combined into the parameter state before a click.
 */
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    public bool IsKnobPullOpen => _kplEdit is not null;
    public Guid? KnobPullInstanceId => _kplEdit?.InstanceId;
    internal Guid KnobPullItemId => _kplItemId;

    /// <summary>
    /// An unknown preset name falls back to "F18-A" instead of failing, so "X99" opens the F18-A
    /// preset. A null instance marks a new pull rather than an edit.
    /// </summary>
    public Task StartKnobPullAsync(string preset, CancellationToken token = default)
        => StartKnobPullCoreAsync(KnobPullTemplateDefinition.CreatePreset(
            KnobPullTemplateDefinition.PresetIds.Contains(preset) ? preset : "F18-A"), null, token);
    public Task EditKnobPullAsync(CadPartSetTemplateInstance instance, CancellationToken token = default)
        => StartKnobPullCoreAsync(null, instance, token);

    private Dictionary<string, TemplateParameterValue> KnobPullValues() =>
        _kplPanel.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
    private Dictionary<string, string> KnobPullRawInputs()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Returns an empty map when no session or panel is open. Otherwise it includes only fields
        // that currently have draft errors and still hold raw typed text.
        if (_kplEdit is null || _kplPanel is null) return result;
        foreach (var field in _kplEdit.DraftErrors.Keys)
            if (_kplPanel.Fields.TryGetValue(field, out var source)
                && source.RawDraftText is { } raw)
                result[field] = raw;
        return result;
    }
    private void SetKnobPullValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Suppresses KnobPullFieldChanged and KnobPullStepChanged while these programmatic writes
        // land, so echoing session values back does not start another change round.
        _kplUpdating = true;
        try
        {
            foreach (var (key, value) in values)
            {
                // Keys the panel lacks are skipped. Each setter runs only when the value differs,
                // and a value type with no matching case is left untouched.
                if (!_kplPanel.Fields.TryGetValue(key, out var field)) continue;
                var p = field.Parameter;
                switch (value)
                {
                    case TemplateNumberValue n when p.NumericValue != n.Value:
                        p.NumericValue = n.Value; break;
                    case TemplateIntegerValue i when p.NumericValue != i.Value:
                        p.NumericValue = i.Value; break;
                    case TemplateTextValue t when p.TextValue != t.Value:
                        p.TextValue = t.Value; break;
                    case TemplateEnumValue e when p.SelectedOption != e.Value:
                        p.SelectedOption = e.Value; break;
                    case TemplateBooleanValue b when p.BooleanValue != b.Value:
                        p.BooleanValue = b.Value; break;
                }
            }
        }
        finally { _kplUpdating = false; }
        // Resolution is refreshed once, after all writes, outside the suppressed section.
        _kplPanel.RefreshResolution();
    }

    private void KnobPullFieldChanged(object? sender, string field)
    {
        if (_kplUpdating || _kplEdit is null || _kplPanel is null) return;
        // Not awaited, because the event callback returns void; the handler catches its expected
        // failures itself.
        _ = HandleKnobPullFieldChangedAsync(field);
    }

    private void KnobPullStepChanged(
        string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_kplUpdating || _kplEdit is null || _kplPanel is null) return;
        // before holds the parameter values as they were before this spinner step and becomes the
        // click baseline.
        _ = HandleKnobPullFieldChangedAsync(field, before);
    }

    private async Task HandleKnobPullFieldChangedAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        try
        {
            await HandleKnobPullFieldCoreAsync(field, clickBefore);
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or InvalidDataException
            or ArgumentException or NotSupportedException)
        {
            // Only these exception types become a panel status; other types are not caught here.
            _kplPanel?.SetFailureStatus(exception, false);
        }
    }

    /// <summary>
    /// Field names are matched exactly and ordinally, so any name outside a set, including a
    /// different casing, yields false.
    /// </summary>
    private static bool KnobPullSwitchMayConfirm(string field) => field is "style"
        or "u.by" or "n.by" or "h.use" or "b.use";
    internal static bool IsKnobPullStructuralField(string field) => field is
        "style" or "k.dir" or "h.use" or "h.src" or "b.use" or "b.src"
        or "f.use" or "u.by" or "n.by" or "h.wu" or "h.pk" or "f.at"
        or "h.same" or "e.thru" or "evidence" or "correction";

    private static bool IsKnobPullMultiField(string field) => field is
        "correction" or "u.by" or "n.by" or "h.use" or "b.use" or "style" or "evidence";

    private Dictionary<string, TemplateParameterValue> KnobPullInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        // With no prior-input snapshot, the current values are the baseline. With no queued steps,
        // that same instance is returned without a copy.
        var before = _kplPriorInput ?? values;
        if (_kplQueuedSteps.Count == 0) return before;
        // The copy keeps the overlay from mutating _kplPriorInput or the caller's values. Steps
        // are applied in queue order, so when two steps touched one key the later step's
        // before-value wins.
        var result = new Dictionary<string, TemplateParameterValue>(
            before, StringComparer.Ordinal);
        // A held spinner can finish several pending steps together; all their
        // pre-change parameter states precede the safety prompt for this click.
        foreach (var step in _kplQueuedSteps)
            foreach (var (key, value) in step.Before) result[key] = value;
        return result;
    }

    /// <summary>
    /// Busy while steps wait in the queue or the queue task is unfinished; a null task counts as
    /// idle.
    /// </summary>
    private bool KnobPullQueueBusy =>
        _kplQueuedSteps.Count > 0 || _kplStepQueue is { IsCompleted: false };

    /// <summary>
    /// Besides a busy queue, a step counts as pending only when the last step was structural and
    /// NeedsKnobPullPriorCommit returns true for this session and baseline.
    /// </summary>
    private bool KnobPullStepPending(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before) =>
        KnobPullQueueBusy
        || (_kplLastStepStructural && NeedsKnobPullPriorCommit(edit, before));
}
