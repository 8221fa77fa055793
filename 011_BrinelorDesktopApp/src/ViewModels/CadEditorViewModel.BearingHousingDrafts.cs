using System;
using System.Linq;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// A switch plan's draft carries every template key; only keys the open bearing housing panel
    /// holds as fields are written back.
    /// </summary>
    private bool BearingHousingDraftable(string key) => _brhPanel?.Fields.ContainsKey(key) == true;

    /// <summary>
    /// True when a queued step of another field already sets <paramref name="key"/>: that step
    /// owns the value, so the switch of <paramref name="field"/> does not overwrite it.
    /// </summary>
    private bool BearingHousingExternalDraftChange(string field, string key)
        => _brhQueuedSteps.Any(step => !string.Equals(step.Field, field, StringComparison.Ordinal) && step.Item4.ContainsKey(key));
}
