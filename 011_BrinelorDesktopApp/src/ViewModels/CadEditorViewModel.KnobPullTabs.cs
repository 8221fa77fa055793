using System.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The shape and mount tabs show their own dimension group; the check tab (grip, tools,
    /// mounting path) shows the process group.
    /// </summary>
    private static string KnobPullTabGroup(string tab) => tab switch
    {
        "mount" => "mount",
        "check" => "process",
        _ => "shape",
    };

    private void KnobPullPanelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Ignore events from a panel that has already been replaced.
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab) || !ReferenceEquals(sender, _kplPanel)) return;
        if (_kplPanel?.SelectedTab is not { } tab) return;
        _kplLastFieldGroup = KnobPullTabGroup(tab.Id);
        RefreshViewportDimensions();
    }
}
