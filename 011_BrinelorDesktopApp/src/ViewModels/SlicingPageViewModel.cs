/*
 * Slicing page that supplies only its base strings and keeps base activation.
 */
namespace Brinelor.Desktop.App.ViewModels;

public sealed class SlicingPageViewModel : DesktopPageViewModel
{
    public SlicingPageViewModel(MainWindowViewModel workspace)
        : base(workspace, "slice", "切片")
    {
    }
}
