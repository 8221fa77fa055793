/*
 * Adds a bindable command that calls ApplySelectedSideShortcut with a null argument.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates a ViewSelectedSideCommand property from this method.
    /// </summary>
    [RelayCommand]
    private void ViewSelectedSide()
    {
        ApplySelectedSideShortcut(null);
    }
}
