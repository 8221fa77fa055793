/*
 * Handles two editor workflows on the CAD view model: previewing and committing a RetainInputs
 * command, and keeping the split-collar template panel in step with the full parameter set. Full
 * values are rebuilt from the panel fields, the extra keys kept in _sclExtras and the separately
 * stored fit.deltaView. Incoming values are written back to the panel while _sclUpdating is set,
 * so the panel's change callbacks ignore them. A user edit is snapshotted, the record is revised,
 * and any side effects of that revision are passed with the field to an async handler. Queue
 * helpers merge pending step inputs over a prior baseline and decide whether a new step must wait
 * for earlier ones.
 */
using System.Threading.Tasks;
using System.IO;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Chain of running steps; when null or completed, and no steps are queued,
    /// SplitCollarQueueBusy reports idle.
    /// </summary>
    private Task? _sclStepQueue;
    /// <summary>
    /// Read together with NeedsSplitCollarPriorCommit: a structural last step can make a new step
    /// pending even when the queue is empty.
    /// </summary>
    private bool _sclLastStepStructural;
    /// <summary>
    /// When non-null, SplitCollarInputBeforeClick uses it as the baseline in place of the caller's
    /// values.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _sclPriorInput;

    /// <summary>
    /// Reuses the session's open draft or begins a RetainInputs command on the targets, previews
    /// it, and on success completes it and shows a retained status. Expected failures become a
    /// status message instead of an exception.
    /// </summary>
    private async Task PreviewRetainInputsAsync(IReadOnlyList<Guid> targets, CancellationToken cancellationToken)
    {
        // Neither edit nor manual preview is allowed, so it returns without touching the session.
        if (!CanEditActiveDocument && !CanPreviewManualCommand)
        {
            return;
        }
        CadCommandDraft? ownedDraft = null;
        // Set before the first await and reset in finally, so session preview refreshes stay off
        // for the whole command.
        _suppressSessionPreviewRefresh = true;
        try
        {
            var draft = _session.CommandDraft ?? _session.BeginCommand("RetainInputs", targets);
            // An open draft for another command aborts here; the InvalidOperationException is
            // caught below and shown as an operation-failed status.
            if (!string.Equals(draft.Descriptor.Id, "RetainInputs", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("请先完成当前命令。");
            }
            // Assigned only after the id check, so the finally block clears only a RetainInputs
            // draft and leaves any other command's draft in place.
            ownedDraft = draft;
            // Names of the procedural nodes affected by the frozen targets, kept in program node
            // order and joined with "、".
            var affected = CadProceduralSourceImpact.AffectedNodes(
                _session.Document,
                draft.GetSnapshot().FrozenTargetIds).ToHashSet();
            _sourceImpactNames = string.Join(
                "、",
                _session.Document.Procedural.Program.Nodes
                    .Where(node => affected.Contains(node.Id))
                    .Select(node => node.Name));
            _manualInputSignature = null;
            IsBusy = true;
            NotifyManualCommandState();

            var preview = await draft.PreviewRetainInputsAsync(cancellationToken);
            // A failed preview is turned into an exception so it takes the same catch path as
            // other failures.
            if (!preview.Succeeded)
            {
                throw preview.ToException();
            }
            await CompleteHandCommandAsync(cancellationToken);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Feature.Source.Retained"), false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller, but the finally block still clears the draft
            // and resets the busy state.
            throw;
        }
        catch (Exception exception) when (exception is InvalidDataException
                                              or InvalidOperationException
                                              or ArgumentException
                                              or IOException)
        {
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", GetCadFailureDetail(exception)),
                false);
            return;
        }
        finally
        {
            await ClearUncommittedHandCommandAsync(ownedDraft);
            _suppressSessionPreviewRefresh = false;
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    public bool IsSplitCollarOpen => _sclEdit is not null;

    public Guid? SplitCollarInstanceId => _sclEdit?.InstanceId;

    internal IReadOnlyDictionary<string, Guid> SplitCollarItemIds => _sclItemIds!;

    /// <summary>
    /// Unknown preset ids fall back to "P01".
    /// </summary>
    public Task StartSplitCollarAsync(string preset, CancellationToken token = default) =>
        StartSplitCollarCoreAsync(SplitCollarTemplateDefinition.CreatePreset(
            SplitCollarTemplateDefinition.PresetIds.Contains(preset) ? preset : "P01"), null, token);

    public Task EditSplitCollarAsync(CadPartSetTemplateInstance instance, CancellationToken token = default) =>
        StartSplitCollarCoreAsync(null, instance, token);

    /// <summary>
    /// Copied into an ordinal dictionary so later key lookups are case-sensitive.
    /// </summary>
    internal Task StartSplitCollarWithValuesAsync(
        IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default) =>
        StartSplitCollarCoreAsync(values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal), null, token);

    /// <summary>
    /// Splits the source into the template's known parameters and the extra keys; known parameters
    /// missing from the source take the base preset value or the parameter default.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> SplitCollarPanelValues(IReadOnlyDictionary<string, TemplateParameterValue> source)
    {
        // Side effect: _sclExtras is replaced with the unknown keys. For example, source {a, x}
        // with only a known gives extras {x}, and values start as {a} before every other known
        // parameter is filled.
        var known = SplitCollarTemplateDefinition.Definition.Parameters
            .Select(p => p.Id)
            .ToHashSet(StringComparer.Ordinal);
        _sclExtras = source
            .Where(p => !known.Contains(p.Key))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var values = source
            .Where(p => known.Contains(p.Key))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var baseValues = SplitCollarTemplateDefinition.CreateBase();
        foreach (var parameter in SplitCollarTemplateDefinition.Definition.Parameters)
        {
            if (!values.ContainsKey(parameter.Id))
            {
                values[parameter.Id] = baseValues.TryGetValue(parameter.Id, out var baseValue)
                    ? baseValue
                    : parameter.DefaultValue;
            }
        }
        return values;
    }

    private Dictionary<string, TemplateParameterValue> SplitCollarFromPanel(IReadOnlyDictionary<string, TemplateParameterValue> panel)
    {
        // Extras are written after the panel values, so an extra wins on a shared key.
        // fit.deltaView is replaced only if the panel or the extras already hold that key.
        var values = new Dictionary<string, TemplateParameterValue>(panel, StringComparer.Ordinal);
        // Keys outside this panel are forwarded untouched; the stored fit.deltaView is re-applied on top.
        foreach (var (key, value) in _sclExtras!)
        {
            values[key] = value;
        }

        if (values.ContainsKey("fit.deltaView"))
        {
            values["fit.deltaView"] = _sclStoredDeltaView!;
        }
        return values;
    }

    private Dictionary<string, TemplateParameterValue> SplitCollarValues() =>
        SplitCollarFromPanel(_sclPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal));

    /// <summary>
    /// Collects unparsed text only for fields that currently have draft errors. It returns an empty
    /// map when no editor or panel is open.
    /// </summary>
    private Dictionary<string, string> SplitCollarRawInputs()
    {
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        if (_sclEdit is null || _sclPanel is null)
        {
            return raw;
        }
        foreach (var key in _sclEdit.DraftErrors.Keys)
        {
            if (_sclPanel.Fields.TryGetValue(key, out var field) && field.RawDraftText is { } text)
            {
                raw[key] = text;
            }
        }
        // A pending radial draft is submitted as the doubled diameter delta when that field has no raw text.
        if (_sclRadialRaw is { } radial && _sclEdit.DraftErrors.ContainsKey("bore.diameterDelta")
            && !raw.ContainsKey("bore.diameterDelta"))
        {
            // For example, radial text "0.05" parses to 0.05 and is sent as RoundTrip(0.1). Text
            // that is non-finite or unparsable is sent unchanged.
            raw["bore.diameterDelta"] = SplitCollarParameterResolver.ParseNumber(radial) is var n
                && double.IsFinite(n) ? SplitCollarParameterResolver.RoundTrip(2d * n) : radial;
        }
        return raw;
    }

    private void SetSplitCollarValues(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // While this flag is set, SplitCollarFieldChanged and SplitCollarStepChanged return early,
        // so these writes do not start new steps.
        _sclUpdating = true;
        try
        {
            foreach (var (key, value) in values)
            {
                // fit.deltaView never reaches the panel; it is stored separately.
                if (key == "fit.deltaView")
                {
                    _sclStoredDeltaView = value;
                    continue;
                }

                // Keys without a panel field go to the extras, so SplitCollarFromPanel still
                // forwards them.
                if (!_sclPanel!.Fields.TryGetValue(key, out var field))
                {
                    _sclExtras![key] = value;
                    continue;
                }

                var p = field.Parameter;
                switch (value)
                {
                    case TemplateNumberValue n:
                        // && binds before ||: the write is skipped when both values are NaN, a
                        // case the equality test alone misses, or when they are equal.
                        if (double.IsNaN(n.Value) && double.IsNaN(p.NumericValue) || p.NumericValue == n.Value) continue;
                        p.NumericValue = n.Value;
                        break;
                    case TemplateIntegerValue i:
                        // Integers are stored in the same numeric slot as numbers.
                        if (p.NumericValue == i.Value) continue;
                        p.NumericValue = i.Value;
                        break;
                    case TemplateTextValue t:
                        if (p.TextValue == t.Value) continue;
                        p.TextValue = t.Value;
                        break;
                    case TemplateEnumValue e:
                        if (p.SelectedOption == e.Value) continue;
                        p.SelectedOption = e.Value;
                        break;
                    // Value kinds that match none of these cases are ignored.
                    case TemplateBooleanValue b:
                        if (p.BooleanValue != b.Value) p.BooleanValue = b.Value;
                        break;
                }
            }

        }
        finally
        {
            _sclUpdating = false;
        }
        // Runs once after all writes and only when none of them threw.
        _sclPanel!.RefreshResolution();
    }

    /// <summary>
    /// Replaces all values: extra keys that the given values no longer hold are dropped first.
    /// </summary>
    private void SetSplitCollarWholeValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // ToArray snapshots the keys first, because removing from a dictionary while enumerating
        // its keys would throw.
        foreach (var key in _sclExtras!.Keys.Where(k => !values.ContainsKey(k)).ToArray()) _sclExtras.Remove(key);
        SetSplitCollarValues(values);
    }

    private void SplitCollarFieldChanged(object? sender, string field)
    {
        // Also returns during programmatic writes, which set _sclUpdating.
        if (_sclUpdating || _sclEdit is null || _sclPanel is null)
        {
            return;
        }
        // The delta view toggle is handled on its own.
        if (field == "fit.deltaView")
        {
            SplitCollarDeltaViewChanged();
            return;
        }

        // Taken after the panel has the new value but before revision, so the linked diff shows
        // only what the revision itself changed.
        var clickBefore = SplitCollarValues();
        // The record is revised before the change is handled.
        ReviseSplitCollarRecordContent(field);
        // Not awaited; the handler reports its expected failures on the panel itself.
        HandleSplitCollarFieldChangedAsync(field, linked: SplitCollarLinkedChanges(field, clickBefore));
    }

    private IReadOnlyDictionary<string, TemplateParameterValue>? SplitCollarLinkedChanges(
        string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Example: field a, before {a:1,b:2}, after {a:1,b:3,c:4} gives {b:2, c:null}.
        var after = SplitCollarValues();
        var changes = new Dictionary<string, TemplateParameterValue?>(StringComparer.Ordinal);
        foreach (var key in before.Keys.Union(after.Keys, StringComparer.Ordinal))
        {
            if (key == field)
            {
                continue;
            }
            var b = before.TryGetValue(key, out var bv);
            var a = after.TryGetValue(key, out var av);
            if (b != a || (b && !Equals(bv, av)))
            {
                // Null marks a key that did not exist before the revision.
                changes[key] = b ? bv : null;
            }
        }
        return changes.Count == 0 ? null : changes;
    }

    private void SplitCollarStepChanged(
        string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_sclUpdating || _sclEdit is null || _sclPanel is null)
        {
            return;
        }
        // The caller's snapshot becomes the click baseline, and no linked changes are passed.
        HandleSplitCollarFieldChangedAsync(field, before);
    }

    private async Task HandleSplitCollarFieldChangedAsync(string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null,
        IReadOnlyDictionary<string, TemplateParameterValue>? linked = null)
    {
        try
        {
            await HandleSplitCollarFieldCoreAsync(field, clickBefore, linked);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            // Only these exception types become panel status; any others stay on the returned
            // task.
            _sclPanel?.SetFailureStatus(exception);
        }
    }

    /// <summary>The auxiliary-dimension field keys.</summary>
    internal static IReadOnlyList<string> SplitCollarSwitchFields => SplitCollarParameterResolver.DimensionKeys;

    /// <summary>
    /// True only for the auxiliary-dimension keys.
    /// </summary>
    private static bool SplitCollarSwitchMayConfirm(string field)
    {
        return SplitCollarSwitchFields.Contains(field);
    }

    /// <summary>Dimension switches plus the device, process, output, correction, evidence and template-address fields.</summary>
    internal static bool IsSplitCollarStructuralField(string field) => SplitCollarSwitchFields.Contains(field)
        || field is "process.material" or "process.device" or "output.pose" or "correction" or "evidence"
            or "preset" or "device" or "dimension" or "spec";

    /// <summary>
    /// These fields are also structural. Their steps compare every key, whereas other structural
    /// fields compare only themselves.
    /// </summary>
    private static bool IsSplitCollarMultiField(string field) => field
        is "correction" or "evidence" or "preset" or "dimension" or "device" or "spec";

    private Dictionary<string, TemplateParameterValue> SplitCollarInputBeforeClick(Dictionary<string, TemplateParameterValue> values)
    {
        // Post-generation waits report _sclPriorInput before the next field click arrives. Keep
        // those still-pending inputs as a baseline, then apply the clicks that have not finished.
        var prior = _sclPriorInput ?? values;
        // With nothing queued, the baseline itself is returned, not a copy.
        if (_sclQueuedSteps.Count == 0)
        {
            return prior;
        }

        var inputs = new Dictionary<string, TemplateParameterValue>(prior, StringComparer.Ordinal);
        // Steps are applied in queue order, so a later step overwrites an earlier one on the same
        // key.
        foreach (var step in _sclQueuedSteps)
        {
            foreach (var (key, value) in step.Item4)
            {
                inputs[key] = value;
            }
        }
        return inputs;
    }

    /// <summary>Anything queued or still running. While this is true, a new structural click may be
    /// ahead of the current committed record and must drain first.</summary>
    private bool SplitCollarQueueBusy => _sclQueuedSteps.Count > 0
        || _sclStepQueue is { IsCompleted: false };

    /// <summary>
    /// A step must wait while anything is queued or running, or when the last step was structural
    /// and NeedsSplitCollarPriorCommit holds for this baseline.
    /// </summary>
    private bool SplitCollarStepPending(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        return SplitCollarQueueBusy
            || (_sclLastStepStructural && NeedsSplitCollarPriorCommit(edit, before));
    }

    /// <summary>
    /// Splits a step into its baseline and firing members; keys other than the stepped field whose
    /// value did not change are left out.
    /// </summary>
    private static (Dictionary<string, TemplateParameterValue> BaselineMembers, Dictionary<string, TemplateParameterValue> FiringMembers)
        SplitCollarStepChanges(string field,
            IReadOnlyDictionary<string, TemplateParameterValue> before,
            IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Example: field correction, before {a:1,b:2}, values {a:1,b:3,c:5} gives baseline {b:2}
        // and firing {b:3,c:5}.
        var baseline = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var firing = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        // Multi fields compare the union of all keys; every other step only the stepped field.
        var keys = IsSplitCollarMultiField(field)
            ? values.Keys.Union(before.Keys, StringComparer.Ordinal)
            : new[] { field };
        foreach (var key in keys)
        {
            var wasBefore = before.TryGetValue(key, out var b);
            var wasNow = values.TryGetValue(key, out var now);
            if (wasBefore || wasNow)
            {
                // The stepped field itself is always kept, even when unchanged, so a non-multi
                // step on a present field never comes back empty.
                if (!(wasBefore && wasNow && key != field && Equals(b, now)))
                {
                    if (wasBefore) baseline[key] = b!;
                    if (wasNow) firing[key] = now!;
                }
            }
        }
        return (baseline, firing);
    }
}
