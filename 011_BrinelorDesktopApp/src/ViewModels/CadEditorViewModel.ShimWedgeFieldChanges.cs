/*
 * Maps the session's reference workspace to selectable options, display names and output
 * documents. It also holds the shim wedge draft state. Opening goes through DoOpenShimWedgeAsync.
 * Panel field and step events start an async handler, unless _shwUpdating marks the write as
 * coming from SetShimWedgeValues. Helpers read panel values and raw draft text, merge queued step
 * values, and collect the before and after values a step touched.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// This is true only for the duration of the selection assignment in
    /// RestoreSelectedReferenceOption.
    /// </summary>
    private bool _suppressReferenceSelection;

    /// <summary>
    /// Custom matches a sized option with equal width, depth and height, falling back to the
    /// unsized Custom entry. FollowSlicingTarget and Generic match on mode alone. Other modes also
    /// need an ordinal SourceId match. The selection becomes null when nothing matches.
    /// </summary>
    private void RestoreSelectedReferenceOption()
    {
        var reference = _session.AuthoringContext.ReferenceWorkspace;
        var matchByModeOnly = reference.Mode is
            CadReferenceWorkspaceMode.FollowSlicingTarget or CadReferenceWorkspaceMode.Generic;
        var selected = reference.Mode is CadReferenceWorkspaceMode.Custom
            ? ReferenceWorkspaceOptions.FirstOrDefault(option =>
                option.Mode == reference.Mode &&
                option.Width is not null &&
                option.Width == reference.Width &&
                option.Depth == reference.Depth &&
                option.Height == reference.Height)
              ?? ReferenceWorkspaceOptions.FirstOrDefault(option =>
                option.Mode == CadReferenceWorkspaceMode.Custom && option.Width is null)
            : ReferenceWorkspaceOptions.FirstOrDefault(option =>
                option.Mode == reference.Mode &&
                (matchByModeOnly || string.Equals(option.SourceId, reference.SourceId, StringComparison.Ordinal)));
        // The flag brackets the assignment so code reading it can tell this write came from here.
        // It is cleared straight after.
        _suppressReferenceSelection = true;
        SelectedReferenceWorkspaceOption = selected;
        _suppressReferenceSelection = false;
    }

    /// <summary>
    /// A Generic reference takes precedence over the coordinate frame. Otherwise only
    /// CenteredBuildPlateV1 maps to Centered, and every other frame maps to PositiveCorner.
    /// </summary>
    private WorkspaceCoordinateOriginMode GetPreviewCoordinateOriginMode()
    {
        if (_session.AuthoringContext.ReferenceWorkspace.Mode is CadReferenceWorkspaceMode.Generic)
        {
            return WorkspaceCoordinateOriginMode.Generic;
        }

        return _session.AuthoringContext.CoordinateFrame == CadCoordinateFrame.CenteredBuildPlateV1
            ? WorkspaceCoordinateOriginMode.Centered
            : WorkspaceCoordinateOriginMode.PositiveCorner;
    }

    /// <summary>
    /// Throws while the legacy coordinate frame is unconfirmed. Generic returns the session
    /// document itself, and other modes build an output document in LegacyPositiveXYV1. The simple
    /// editor also strips loose holes from either result.
    /// </summary>
    private CadDocument CreateApplicationOutputDocument()
    {
        if (_session.RequiresLegacyCoordinateInterpretation)
        {
            throw new InvalidOperationException("Confirm the legacy coordinate frame before output.");
        }

        var document = _session.AuthoringContext.ReferenceWorkspace.Mode is CadReferenceWorkspaceMode.Generic
            ? _session.Document
            : _session.CreateOutputDocument(CadCoordinateFrame.LegacyPositiveXYV1);
        return IsSimpleEditor
            ? Brinelor.Desktop.Cad.CadSimpleOutputPolicy.ExcludeLooseHoles(document)
            : document;
    }

    private static bool IsReferenceDimensionValid(double value)
    {
        // NaN and infinities fail IsFinite. The inclusive range rejects values such as 0.5 or
        // 1000.1 but accepts 1 and 1000.
        return double.IsFinite(value) && value is >= 1d and <= 1000d;
    }

    /// <summary>
    /// A Custom size that matches a standard size shows it in centimetres, and any other Custom
    /// size shows a generic label. FollowSlicingTarget and unlisted modes show the raw display
    /// name.
    /// </summary>
    private static DesktopDisplayMessage GetReferenceSnapshotNameMessage(
        CadReferenceWorkspaceSnapshot reference)
    {
        return reference.Mode switch
        {
            CadReferenceWorkspaceMode.Generic => DesktopDisplayMessage.Resource(
                "Cad.Reference.Generic"),
            CadReferenceWorkspaceMode.Custom => CadReferenceStandardSizes.Match(
                reference.Width,
                reference.Depth,
                reference.Height) is { } standardSize
                ? DesktopDisplayMessage.Resource(
                    "Cad.Reference.StandardSize",
                    DesktopDisplayMessage.Raw(CadReferenceStandardSizes.Centimetres(standardSize)))
                : DesktopDisplayMessage.Resource("Cad.Reference.CustomSize"),
            CadReferenceWorkspaceMode.FollowSlicingTarget =>
                DesktopDisplayMessage.Raw(reference.DisplayName),
            _ => DesktopDisplayMessage.Raw(reference.DisplayName)
        };
    }

    /// <summary>
    /// Arms are tried in order. An available follow option without a SourceDisplayName matches
    /// neither follow arm and ends at the raw Name. Custom options with other keys show a standard
    /// size when one matches, else their Name.
    /// </summary>
    private static DesktopDisplayMessage GetReferenceOptionNameMessage(CadReferenceWorkspaceOption option)
    {
        return option.StableKey switch
        {
            "follow-slicing-target" when option.Mode == CadReferenceWorkspaceMode.FollowSlicingTarget &&
                                         option.IsAvailable &&
                                         option.SourceDisplayName is not null =>
                DesktopDisplayMessage.Raw(option.SourceDisplayName),
            "follow-slicing-target" when option.Mode == CadReferenceWorkspaceMode.FollowSlicingTarget &&
                                         !option.IsAvailable =>
                DesktopDisplayMessage.Resource("Cad.Reference.Follow"),
            "generic" when option.Mode == CadReferenceWorkspaceMode.Generic =>
                DesktopDisplayMessage.Resource("Cad.Reference.Generic"),
            "custom" when option.Mode == CadReferenceWorkspaceMode.Custom =>
                DesktopDisplayMessage.Resource("Cad.Reference.CustomSize"),
            _ when option.Mode == CadReferenceWorkspaceMode.Custom =>
                CadReferenceStandardSizes.Match(option.Width, option.Depth, option.Height) is { } standardSize
                    ? DesktopDisplayMessage.Resource(
                        "Cad.Reference.StandardSize",
                        DesktopDisplayMessage.Raw(CadReferenceStandardSizes.Centimetres(standardSize)))
                    : DesktopDisplayMessage.Raw(option.Name),
            _ => DesktopDisplayMessage.Raw(option.Name)
        };
    }

    private void OpenCustomReferenceEditor()
    {
        var reference = _session.AuthoringContext.ReferenceWorkspace;
        // Fields are prefilled only for a bounded Custom reference, whose three dimensions are
        // read as set. Otherwise the dialog opens with the previous values.
        if (reference is { Mode: CadReferenceWorkspaceMode.Custom, IsBounded: true })
        {
            CustomReferenceWidth = reference.Width!.Value;
            CustomReferenceDepth = reference.Depth!.Value;
            CustomReferenceHeight = reference.Height!.Value;
        }

        IsCustomReferenceDialogOpen = true;
    }

    private static string CreateReferenceFingerprint(string sourceId, BuildVolume volume)
    {
        // Uses round-trip formatting under the invariant culture. For example, source "a" with a
        // 200 × 200 × 180 volume gives "a|200|200|180".
        return FormattableString.Invariant($"{sourceId}|{volume.Width:R}|{volume.Depth:R}|{volume.Height:R}");
    }
    private Guid _shwItemId;
    /// <summary>
    /// The step queue task. ShimWedgeQueueBusy counts it as busy until it completes.
    /// </summary>
    private Task? _shwStepQueue;
    private bool _shwLastStepStructural;
    /// <summary>
    /// This is true while SetShimWedgeValues writes panel fields, so the field and step handlers
    /// ignore the events those writes raise.
    /// </summary>
    private bool _shwUpdating;
    /// <summary>
    /// When set, ShimWedgeInputBeforeClick starts from this input instead of the current values.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _shwPriorInput;

    /// <summary>Whether a Shim-Wedge draft is open.</summary>
    public bool IsShimWedgeOpen => _shwEdit != null;

    /// <summary>The open draft's instance Id; <c>null</c> when none open.</summary>
    public Guid? ShimWedgeInstanceId => _shwEdit?.InstanceId;

    internal Guid ShimWedgeItemId => _shwItemId;

    /// <summary>
    /// A preset id outside PresetIds falls back to "F20-A".
    /// </summary>
    public Task StartShimWedgeAsync(string preset, CancellationToken token = default) =>
        StartShimWedgeCoreAsync(
            ShimWedgeTemplateDefinition.CreatePreset(
                ShimWedgeTemplateDefinition.PresetIds.Contains(preset) ? preset : "F20-A"),
            existing: null, token);

    public Task EditShimWedgeAsync(CadPartSetTemplateInstance instance, CancellationToken token = default) =>
        StartShimWedgeCoreAsync(initial: null, existing: instance, token);

    // The built open is DoOpenShimWedgeAsync (CadEditorViewModel.StartPlanterShimWedge.cs); the earlier body written against
    // another prepare/apply API stands in CadEditorViewModel.ShimWedgeFieldChanges.Unused.cs.
    private Task StartShimWedgeCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        CancellationToken token)
        => DoOpenShimWedgeAsync(existing, token, initial);

    /// <summary>
    /// Needs an open panel, and keys compare ordinally.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> ShimWedgeValues() =>
        _shwPanel!.Fields.ToDictionary(
            p => p.Key,
            p => p.Value.Parameter.ToContractValue(),
            StringComparer.Ordinal);

    /// <summary>
    /// Returns only fields that have a draft error and raw draft text. The result is empty when no
    /// edit or panel is open.
    /// </summary>
    private Dictionary<string, string> ShimWedgeRawInputs()
    {
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        if (_shwEdit is not { } edit || _shwPanel is not { } panel) return raw;
        foreach (var key in edit.DraftErrors.Keys)
        {
            if (panel.Fields.TryGetValue(key, out var field) && field.RawDraftText is { } text)
                raw[key] = text;
        }
        return raw;
    }

    // Push values back into the panel fields.
    private void SetShimWedgeValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Set before the writes so the events they raise are dropped. The finally block clears it
        // even if a setter throws.
        _shwUpdating = true;
        try
        {
            // Keys missing from the panel are skipped. Each write happens only when the value
            // differs, and a value whose type matches no case is ignored.
            foreach (var (key, value) in values)
            {
                if (!_shwPanel!.Fields.TryGetValue(key, out var field)) continue;
                var param = field.Parameter;
                switch (value)
                {
                    case TemplateNumberValue n when param.NumericValue != n.Value:
                        param.NumericValue = n.Value;
                        break;
                    case TemplateIntegerValue i when param.NumericValue != i.Value:
                        param.NumericValue = i.Value;
                        break;
                    case TemplateTextValue t when param.TextValue != t.Value:
                        param.TextValue = t.Value;
                        break;
                    case TemplateEnumValue e when param.SelectedOption != e.Value:
                        param.SelectedOption = e.Value;
                        break;
                    case TemplateBooleanValue b when param.BooleanValue != b.Value:
                        param.BooleanValue = b.Value;
                        break;
                }
            }
        }
        finally { _shwUpdating = false; }
        // Resolution is refreshed once, after all writes and outside the suppressed window.
        _shwPanel!.RefreshResolution();
    }

    private void ShimWedgeFieldChanged(object? sender, string field)
    {
        if (_shwUpdating || _shwEdit == null || _shwPanel == null) return;
        // The task is discarded, and the handler catches the expected failure kinds itself.
        _ = HandleShimWedgeFieldChangedAsync(field);
    }

    private void ShimWedgeStepChanged(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_shwUpdating || _shwEdit == null || _shwPanel == null) return;
        // Step events pass the pre-step values along as clickBefore.
        _ = HandleShimWedgeFieldChangedAsync(field, before);
    }

    private async Task HandleShimWedgeFieldChangedAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        try
        {
            // Only these four exception kinds become a panel failure status. Any other exception
            // stays on the discarded task.
            await HandleShimWedgeFieldCoreAsync(field, clickBefore);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            _shwPanel?.SetFailureStatus(ex, false);
        }
    }

    private static bool ShimWedgeSwitchMayConfirm(string field) => field is "style" or "g.base" or "k.by" or "f.use";

    /// <summary>
    /// Returns true for a fixed list of field ids. Every other id is non-structural.
    /// </summary>
    internal static bool IsShimWedgeStructuralField(string field) => field switch
    {
        "style" or "f.use" or "f.src" or "g.base" or "e.side"
        or "gd.use" or "ob.use" or "o.pose" or "k.by" or "g.on"
        or "f.shape" or "gd.type" or "evidence" or "correction" => true,
        _ => false
    };

    /// <summary>
    /// For these fields ShimWedgeStepChanges compares every value key, not only the field's own
    /// keys.
    /// </summary>
    private static bool IsShimWedgeMultiField(string field) =>
        field is "correction" or "k.by" or "f.use" or "style" or "g.base" or "evidence";

    /// <summary>
    /// Starts from _shwPriorInput when set, else from values. When nothing is queued that input is
    /// returned as is. Otherwise each queued step's Item4 values are overlaid in queue order, so a
    /// later step's value for a key wins.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> ShimWedgeInputBeforeClick(Dictionary<string, TemplateParameterValue> values)
    {
        var input = _shwPriorInput ?? values;
        if (_shwQueuedSteps.Count == 0) return input;
        var merged = new Dictionary<string, TemplateParameterValue>(input, StringComparer.Ordinal);
        foreach (var step in _shwQueuedSteps)
        {
            foreach (var (key, value) in step.Item4)
                merged[key] = value;
        }
        return merged;
    }

    /// <summary>True while queued steps remain or the step queue is still running.</summary>
    private bool ShimWedgeQueueBusy => _shwQueuedSteps.Count > 0 || _shwStepQueue is { IsCompleted: false };

    /// <summary>True while the step queue is busy, or an earlier structural
    /// step still needs its prior commit.</summary>
    private bool ShimWedgeStepPending(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before) =>
        ShimWedgeQueueBusy || (_shwLastStepStructural && NeedsShimWedgePriorCommit(edit, before));

    /// <summary>Collects the before and after values touched by a step on the given field.</summary>
    private static (Dictionary<string, TemplateParameterValue> Before,
        Dictionary<string, TemplateParameterValue> After) ShimWedgeStepChanges(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var comparer = StringComparer.Ordinal;
        var trackedBefore = new Dictionary<string, TemplateParameterValue>(comparer);
        var trackedAfter = new Dictionary<string, TemplateParameterValue>(comparer);
        var baseKey = ShimWedgeTemplateDefinition.BaseOf(field);
        // The key set is every value key for multi fields, the base key plus SetId(baseKey) for
        // optional ones, and otherwise just the field.
        var keys = IsShimWedgeMultiField(field)
            ? values.Keys
            : ShimWedgeTemplateDefinition.IsOptional(baseKey)
            ? [baseKey, ShimWedgeTemplateDefinition.SetId(baseKey)]
            : (IEnumerable<string>)[field];
        foreach (var key in keys)
        {
            // Keys missing from either side are skipped. Unchanged keys are dropped, except the
            // field itself, which is recorded whenever both sides have it.
            if (!before.TryGetValue(key, out var oldValue) ||
                !values.TryGetValue(key, out var newValue) ||
                key != field && Equals(oldValue, newValue)) continue;
            trackedBefore[key] = oldValue;
            trackedAfter[key] = newValue;
        }
        return (trackedBefore, trackedAfter);
    }
}
