/*
 * Moves device stand parameter values between the settings panel and dictionaries, and gates how
 * edits to panel fields are handled asynchronously. Field change events are ignored while values
 * are written by code or while no edit is open. Otherwise a handler runs without being awaited and
 * reports expected failures on the panel. Queued steps chain by awaiting the earlier step, then
 * checking that the edit session and queue generation they started with are still current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Keys are compared ordinally. The panel must be open, because _standPanel is dereferenced
    /// without a check.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> DeviceStandValues() => _standPanel!.Fields.ToDictionary(
        p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);

    private void SetDeviceStandValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The flag keeps the field handlers quiet while the values are written.
        _standUpdating = true;
        try
        {
            // Keys the panel lacks are ignored, and a field is written only when its value
            // differs, so unchanged fields are left untouched.
            foreach (var (key, value) in values)
                if (_standPanel!.Fields.TryGetValue(key, out var field))
                    switch (value)
                    {
                        case TemplateNumberValue number when field.Parameter.NumericValue != number.Value: field.Parameter.NumericValue = number.Value; break;
                        case TemplateIntegerValue integer when field.Parameter.NumericValue != integer.Value: field.Parameter.NumericValue = integer.Value; break;
                        case TemplateTextValue text when field.Parameter.TextValue != text.Value: field.Parameter.TextValue = text.Value; break;
                        case TemplateEnumValue choice when field.Parameter.SelectedOption != choice.Value: field.Parameter.SelectedOption = choice.Value; break;
                        case TemplateBooleanValue boolean when field.Parameter.BooleanValue != boolean.Value: field.Parameter.BooleanValue = boolean.Value; break;
                    }
        }
        finally
        {
            // Reset in finally so a throwing setter cannot leave later field events muted.
            // RefreshResolution runs only after a write pass that did not throw.
            _standUpdating = false;
        }
        _standPanel!.RefreshResolution();
    }

    /// <summary>Adds to the updates every value of a switch that differs from the panel's current value.</summary>
    private void ApplyDeviceStandValues(IReadOnlyDictionary<string, TemplateParameterValue> changes, Dictionary<string, TemplateParameterValue> updates)
    {
        var values = DeviceStandValues();
        // A key the panel does not have counts as a change, so it is always copied into updates.
        foreach (var (key, value) in changes)
            if (!values.TryGetValue(key, out var current) || !Equals(current, value))
                updates[key] = value;
    }

    private void DeviceStandFieldChanged(object? sender, string field)
    {
        // Returns here for events raised during SetDeviceStandValues and when no edit or panel is
        // open.
        if (_standUpdating || _standEdit is null || _standPanel is null) return;
        // The task is discarded, so the handler below has to catch its own expected failures.
        _ = HandleDeviceStandFieldChangedAsync(field);
    }

    private async Task HandleDeviceStandFieldChangedAsync(string field)
    {
        try
        {
            await HandleDeviceStandFieldCoreAsync(field);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or
            ArgumentException or NotSupportedException)
        {
            _standPanel?.SetFailureStatus(exception, false);
        }
    }

    /// <summary>Waits for the earlier queued step; false when the edit was replaced or the queue reset meanwhile.</summary>
    private async Task<bool> WaitStandQueueAsync(Task? earlier, TemplateEditSession<CadPartSetTemplateInstance> edit, long generation)
    {
        // ConfigureAwait(true) resumes on the captured context before the staleness checks run.
        if (earlier is not null) await earlier.ConfigureAwait(true);
        return !IsStandEditStale(edit) && generation == _standQueueGeneration;
    }

    /// <summary>
    /// Compares by reference, so a new session with equal contents still counts as stale.
    /// </summary>
    private bool IsStandEditStale(TemplateEditSession<CadPartSetTemplateInstance> edit) => !ReferenceEquals(edit, _standEdit);

    internal static string DeviceStandRoleName(string role) =>
        TemplateUiText.Resolve("Design.DeviceStand.Role." + role, DeviceStandTemplateDefinition.RoleName(role));

    internal static string DeviceStandStructureName(string structure) => DeviceStandChoiceName("struct", structure);

    /// <summary>The queue counts as busy while steps wait or the current step task has not completed.</summary>
    private bool DeviceStandQueueBusy => _standQueuedSteps.Count > 0 || _standStepQueue is { IsCompleted: false };

    private bool DeviceStandStepPending(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
        => DeviceStandQueueBusy || (_standLastStepStructural && NeedsDeviceStandPriorCommit(edit, before));

    public bool IsDeviceStandOpen => _standEdit is not null;

    public string? DeviceStandFocusRole => _standEdit is null ? null : _standFocusRole;

    private void FocusDeviceStandRole(string? role, bool switchTab)
    {
        if (_standPanel is not { } panel) return;
        // An unknown or null role keeps the previous focus; the panel still refreshes.
        if (role is not null) _standFocusRole = role;
        if (switchTab)
        {
            // The layout is refreshed first so VisibleTabs matches the current focus before a tab
            // is chosen. If no tab matches, the first visible one is selected.
            panel.RefreshLayout();
            panel.SelectedTab = panel.VisibleTabs.FirstOrDefault(t => t.Id == DeviceStandSettingsPresentation.DefaultTab(_standFocusRole))
                                ?? panel.VisibleTabs.First();
        }
        RefreshDeviceStandPanel();
        RefreshViewportDimensions();
        OnPropertyChanged(nameof(DeviceStandFocusRole));
    }

    /// <summary>Text key of an insert phase (descend, seat, lean), as the phase arguments use.</summary>
    private static string InsertModeKey(string phase) => "DeviceStand.Arg.phase." + phase;
}
