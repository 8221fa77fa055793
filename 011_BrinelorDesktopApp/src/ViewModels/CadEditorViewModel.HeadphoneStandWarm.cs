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
    private string? _hphWarmKey;

    // Starts a background evaluation of a headphone stand the cache does not hold yet (WarmTubeCap form);
    // the viewport and card refresh once the model lands.
    private void WarmHeadphoneStand(IReadOnlyDictionary<string, TemplateParameterValue>? parameters)
    {
        if (parameters is null)
        {
            return;
        }
        var key = HeadphoneStandParameterResolver.InputKey(parameters);
        // A request for the input already in flight is dropped.
        if (key == _hphWarmKey)
        {
            return;
        }
        _hphWarmKey = key;
        var snapshot = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        _ = WarmHeadphoneStandAsync(snapshot, key);
    }

    private async Task WarmHeadphoneStandAsync(Dictionary<string, TemplateParameterValue> parameters, string key)
    {
        try
        {
            await Task.Run(() => HeadphoneStandParameterResolver.EvaluateCached(parameters));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Invalid input: nothing is cached; the next input tries again.
        }
        if (_hphWarmKey == key)
        {
            _hphWarmKey = null;
        }
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        if (_hphEdit != null)
        {
            SchedulePreviewRefresh(true);
        }
        if (_hphEdit != null && HeadphoneStandParameterResolver.TryCached(parameters) != null)
        {
            RefreshHeadphoneStandPanel();
        }
    }
}
