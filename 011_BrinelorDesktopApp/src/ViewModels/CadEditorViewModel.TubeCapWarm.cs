using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private string? _tcapWarmKey;

    // Starts a background evaluation of a tube cap the cache does not hold yet (WarmLightHook form);
    // the viewport and card refresh once the model lands.
    private void WarmTubeCap(IReadOnlyDictionary<string, TemplateParameterValue>? parameters)
    {
        if (parameters is null)
        {
            return;
        }
        var key = TubeCapParameterResolver.InputKey(parameters);
        // A request for the input already in flight is dropped.
        if (key == _tcapWarmKey)
        {
            return;
        }
        _tcapWarmKey = key;
        var snapshot = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        _ = WarmTubeCapAsync(snapshot, key);
    }

    private async Task WarmTubeCapAsync(Dictionary<string, TemplateParameterValue> parameters, string key)
    {
        try
        {
            await Task.Run(() => TubeCapParameterResolver.EvaluateCached(parameters));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Invalid input: nothing is cached; the next input tries again.
        }
        if (_tcapWarmKey == key)
        {
            _tcapWarmKey = null;
        }
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        if (_tcapEdit != null)
        {
            SchedulePreviewRefresh(true);
        }
        if (_tcapEdit != null && TubeCapParameterResolver.TryCached(parameters) != null)
        {
            RefreshTubeCapPanel();
        }
    }
}
