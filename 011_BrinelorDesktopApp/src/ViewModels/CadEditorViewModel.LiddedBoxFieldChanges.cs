/*
 * Drives the lidded-box settings panel: choosing tabs, focus roles, regions and targets, copying
 * parameter values into and out of the panel fields, and routing field edits. A "refKind" edit is
 * applied at once; any other edit goes to an async handler that shows four known exception types
 * as panel status. Shared state ties the steps together: `_lidPanel`, the `_lidUpdating` guard,
 * `_lidPriorInput`, the queued steps and the `_lidStepQueue` task. The selection methods end by
 * refreshing the panel and the viewport dimensions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Chain of pending step work. It starts completed, so `LiddedBoxQueueBusy` reads false until
    /// unfinished work is assigned here.
    /// </summary>
    private Task _lidStepQueue = Task.CompletedTask;
    /// <summary>
    /// Whether the latest step touched a structural field. `LiddedBoxStepPending` uses it only
    /// together with `NeedsLiddedBoxPriorCommit`.
    /// </summary>
    private bool _lidLastStepStructural;
    /// <summary>
    /// Input as it stood before the current click. Null means the current values serve instead. A
    /// "refKind" edit is copied in here so a rebuilt input keeps it.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _lidPriorInput;

    private void SelectLiddedBoxTab(string tab)
    {
        var panel = _lidPanel;
        if (panel is null)
            return;

        panel.RefreshLayout();
        // A null tab falls back to "box". An id with no visible tab falls back to the first
        // visible tab.
        panel.SelectedTab = panel.VisibleTabs.FirstOrDefault(t => t.Id == (tab ?? "box")) ?? panel.VisibleTabs.First();
        RefreshLiddedBoxPanel();
    }

    private void FocusLiddedBoxRole(string? role, bool switchTab)
    {
        var panel = _lidPanel;
        if (panel is null)
            return;

        // Null or unknown roles leave the previous focus role unchanged, but the tab switch and
        // the refreshes below still run.
        if (role is not null && LiddedBoxTemplateDefinition.Roles.Contains(role))
        {
            _lidFocusRole = role;
        }

        if (switchTab)
        {
            panel.RefreshLayout();
            // The tab comes from the focus role, which may be an earlier role when the new one was
            // rejected.
            panel.SelectedTab = panel.VisibleTabs.FirstOrDefault(t => t.Id == LiddedBoxSettingsPresentation.DefaultTab(_lidFocusRole))
                                ?? panel.VisibleTabs.First();
        }

        RefreshLiddedBoxPanel();
        RefreshViewportDimensions();
        OnPropertyChanged(nameof(LiddedBoxFocusRole));
    }

    public void SelectLiddedBoxMember(string? role)
    {
        if (_lidEdit is null
            || role is null
            || !LiddedBoxTemplateDefinition.Roles.Contains(role))
        {
            return;
        }

        // The item is selected only when the role has a recorded id that is still in the preview
        // document. Otherwise only the focus changes.
        if (_lidItemIds.TryGetValue(role, out var id)
            && _session.PreviewDocument.Items?.Any(i => i.Id == id) == true)
        {
            SelectDesignItems([id]);
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
        }

        FocusLiddedBoxRole(role, switchTab: true);
    }

    /// <summary>
    /// Needs a non-null `_lidPanel`. Keys are compared ordinally, matching the other value
    /// dictionaries here.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> LiddedBoxValues()
        => _lidPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(),
            StringComparer.Ordinal);

    private void SetLiddedBoxValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // While this is set, `LiddedBoxFieldChanged` ignores the notifications these assignments
        // raise. The finally block clears it even if a setter throws.
        _lidUpdating = true;
        try
        {
            foreach (var (key, value) in values)
            {
                if (!_lidPanel!.Fields.TryGetValue(key, out var field))
                    continue;

                var parameter = field.Parameter;
                switch (value)
                {
                    case TemplateNumberValue number:
                        // Each property is assigned only when it differs, so unchanged fields
                        // raise no change. Integer values also land in `NumericValue`.
                        if (parameter.NumericValue != number.Value)
                            parameter.NumericValue = number.Value;
                        break;
                    case TemplateIntegerValue integer:
                        if (parameter.NumericValue != integer.Value)
                            parameter.NumericValue = integer.Value;
                        break;
                    case TemplateTextValue text:
                        if (parameter.TextValue != text.Value)
                            parameter.TextValue = text.Value;
                        break;
                    case TemplateEnumValue option:
                        if (parameter.SelectedOption != option.Value)
                            parameter.SelectedOption = option.Value;
                        break;
                    case TemplateBooleanValue flag:
                        if (parameter.BooleanValue != flag.Value)
                            parameter.BooleanValue = flag.Value;
                        break;
                }
            }
        }
        finally
        {
            _lidUpdating = false;
        }

        // Resolution is refreshed once, after every value is written and after the guard is
        // cleared.
        _lidPanel!.RefreshResolution();
    }

    public void SelectLiddedBoxRegion(string region)
    {
        var panel = _lidPanel;
        // A region is accepted only when partitioning is on and the region is one of the current
        // cell ids.
        if (panel is null
            || region is null
            || !LiddedBoxParameterResolver.PartitionOn(LiddedBoxValues())
            || !LiddedBoxParameterResolver.CellIds(LiddedBoxValues()).Contains(region))
        {
            return;
        }

        _lidRegion = region;
        _lidLastFieldGroup = "body";
        RefreshLiddedBoxPanel();
        RefreshViewportDimensions();
    }

    public void SelectLiddedBoxTarget(string target)
    {
        var panel = _lidPanel;
        if (panel is null
            || target is null
            || !LiddedBoxTemplateDefinition.Targets.Contains(target))
        {
            return;
        }

        // Resolution is recomputed only on a real change. The field group and the refreshes run
        // even when the same target is picked again.
        if (!string.Equals(_lidTarget, target, StringComparison.Ordinal))
        {
            _lidTarget = target;
            panel.RefreshResolution();
        }

        // "front" maps to the body group; every other valid target maps to lid.
        _lidLastFieldGroup = target == "front" ? "body" : "lid";
        RefreshLiddedBoxFontFields(panel);
        RefreshLiddedBoxPanel();
        RefreshViewportDimensions();
    }

    private void KeepLiddedBoxContext(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // With partitioning off, no region applies. Otherwise a still-valid region is kept, or the
        // first cell id is taken (null if there is none). Example: region "b" with ids ["a","c"]
        // becomes "a".
        if (!LiddedBoxParameterResolver.PartitionOn(values))
        {
            _lidRegion = null;
            return;
        }

        var ids = LiddedBoxParameterResolver.CellIds(values);
        if (_lidRegion is null || !ids.Contains(_lidRegion))
        {
            _lidRegion = ids.FirstOrDefault();
        }
    }

    private void LiddedBoxFieldChanged(object? sender, string field)
    {
        if (_lidUpdating || _lidEdit is null || _lidPanel is null)
            return;

        // A "refKind" change is stored per instance and refreshed synchronously, without going
        // through the async step path.
        if (field == "refKind")
        {
            var parameter = LiddedBoxValues()["refKind"];
            _lidReferences[_lidEdit.InstanceId] = ((TemplateEnumValue)parameter).Value;
            if (_lidPriorInput is not null)
                _lidPriorInput["refKind"] = parameter;
            RefreshLiddedBoxPanel();
            RefreshViewportDimensions();
            RefreshLiddedBoxObservation();
            return;
        }

        // The task is discarded; the handler catches the expected exceptions itself.
        _ = HandleLiddedBoxFieldChangedAsync(field);
    }

    private async Task HandleLiddedBoxFieldChangedAsync(string field)
    {
        try
        {
            await HandleLiddedBoxFieldCoreAsync(field);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            _lidPanel?.SetFailureStatus(ex, false);
        }
    }

    /// <summary>
    /// True for four fields, and each of them is also structural.
    /// </summary>
    private static bool LiddedBoxSwitchMayConfirm(string field)
        => field is "usage" or "shape" or "lid" or "part.n";

    /// <summary>
    /// Structural fields are a fixed set of names, any "part.lkOn." key, and "txt." or "deco." keys
    /// with listed suffixes. Example: "txt.2.wrap" is structural; "txt.2.size" is not.
    /// </summary>
    private static bool IsLiddedBoxStructuralField(string field)
        => field is "usage" or "shape"
           or "basis" or "grip1" or "grip2"
           or "grip3" or "grip4" or "adopt"
           or "lid" or "surf" or "part.n"
           or "part.ax" or "part.on"
           || field.StartsWith("part.lkOn.", StringComparison.Ordinal)
           || field is "border.on" or "correction"
           || (field.StartsWith("txt.", StringComparison.Ordinal)
               && (field.EndsWith(".on", StringComparison.Ordinal)
                   || field.EndsWith(".wrap", StringComparison.Ordinal)
                   || field.EndsWith(".align", StringComparison.Ordinal)
                   || field.EndsWith(".hm", StringComparison.Ordinal)
                   || field.EndsWith(".relief", StringComparison.Ordinal)))
           || (field.StartsWith("deco.", StringComparison.Ordinal)
               && (field.EndsWith(".kind", StringComparison.Ordinal)
                   || field.EndsWith(".comp", StringComparison.Ordinal)
                   || field.EndsWith(".ribAx", StringComparison.Ordinal)
                   || field.EndsWith(".bowRib", StringComparison.Ordinal)
                   || field.EndsWith(".psz", StringComparison.Ordinal)
                   || field.EndsWith(".prelief", StringComparison.Ordinal)
                   || field.EndsWith(".lay", StringComparison.Ordinal)));

    private Dictionary<string, TemplateParameterValue> LiddedBoxInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        // Queued steps are laid over the prior input in queue order, so a later step for the same
        // key wins. Example: steps ("shape", A) then ("shape", B) give "shape" = B.
        var prior = _lidPriorInput ?? values;
        if (_lidQueuedSteps.Count == 0)
            return prior;

        var queued = new Dictionary<string, TemplateParameterValue>(prior, StringComparer.Ordinal);
        foreach (var step in _lidQueuedSteps)
            queued[step.Item2] = step.Item4;
        return queued;
    }

    /// <summary>
    /// Busy while steps wait in the queue or the chained task is still running.
    /// </summary>
    private bool LiddedBoxQueueBusy
        => _lidQueuedSteps.Count > 0 || (_lidStepQueue is { IsCompleted: false });

    /// <summary>
    /// A step counts as pending while the queue is busy, or after a structural step whose prior
    /// input still needs committing.
    /// </summary>
    private bool LiddedBoxStepPending(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
        => LiddedBoxQueueBusy
           || (_lidLastStepStructural && NeedsLiddedBoxPriorCommit(edit, before));
}
