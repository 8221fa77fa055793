using System.Threading.Tasks;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage
{
    /// <summary>
    /// Opens the workspace's style picker for a template family; false when the template has fewer
    /// than two styles, so the caller acts on the template itself (MainWindowViewModel
    /// TryOpenTemplateStylePicker).
    /// </summary>
    private static Task<bool> TryOpenTemplateStylePickerAsync(MainWindowViewModel viewModel, DesignTemplateDefinition template) =>
        Task.FromResult(viewModel.TryOpenTemplateStylePicker(template));
}
