// Added: the code-behind of the quick print wizard's view; its model step picks local files for
// MainWindowViewModel.LoadQuickPrintModelsAsync (STL models or one 3MF project).
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class QuickPrintWizardContent : UserControl
{
    public QuickPrintWizardContent()
    {
        InitializeComponent();
    }

    private async void OpenLocalModel_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel || TopLevel.GetTopLevel(this) is not { } topLevel)
        {
            return;
        }

        var texts = ControlLanguageSubscription.ResolveTexts();
        try
        {
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = texts["Home.OpenLocal"],
                AllowMultiple = true,
                FileTypeFilter = [new FilePickerFileType("STL / 3MF") { Patterns = ["*.stl", "*.3mf"] }]
            });
            var paths = files.Select(file => file.TryGetLocalPath()).OfType<string>().ToArray();
            await viewModel.LoadQuickPrintModelsAsync(paths);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await DesktopPageDialogs.ShowErrorAsync(this, texts["Dialog.Error.Open"],
                DesktopErrorPresentation.Format(exception, texts));
        }
    }
}
