using Brinelor.Desktop.App.ViewModels;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : Avalonia.Controls.ContentPage
{
    private async void SelectDesignTemplateImage_OnClick(object? sender, RoutedEventArgs e)
    {
        // The picker only opens when the page is bound to a template-part group, so an unbound
        // page ignores the click.
        if (DataContext is not TemplatePartSelectionGroupViewModel viewModel)
        {
            return;
        }
        var file = await StorageProvider.OpenFileAsync(new FilePickerOpenOptions()
        {
            FileTypeFilter = new[]
            {
                ModelFilePickerTypes.Image
            },
            AllowMultiple = false,
            Title = Loc.Get("Common.SelectImage"),
        });
        viewModel.EditingInfo = file?.GetParentDirectory();
        // Cancelling the picker yields a null file, so the previous folder and path are replaced
        // with null and an empty string rather than kept.
        viewModel.InputFilePath = file?.TryGetLocalPath() ?? string.Empty;
    }
    
    /// <summary>
    /// SVG 도안(아웃라인) 선택
    /// </summary>
    private async void SelectDesignTemplateSvg_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not TemplatePartSelectionGroupViewModel viewModel)
        {
            return;
        }
        var file = await StorageProvider.OpenFileAsync(new FilePickerOpenOptions()
        {
            FileTypeFilter = new[] { ModelFilePickerTypes.Svg },
            AllowMultiple = false,
            Title = Loc.Get("Design.SelectSvgOutline"),
        });
        viewModel.EditingInfo = file?.GetParentDirectory();
        // A file without a local path, such as one from a non-local storage provider, also ends up
        // as an empty string.
        viewModel.InputFilePath = file?.TryGetLocalPath() ?? string.Empty;
    }

    private async void SelectDesignTemplateFile_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not TemplatePartSelectionGroupViewModel viewModel)
        {
            return;
        }
        var file = await StorageProvider.OpenFileAsync(new FilePickerOpenOptions()
        {
            FileTypeFilter = new[]
            {
                ModelFilePickerTypes.ModelBrinelor,
            },
            AllowMultiple = false,
            Title = Loc.Get("Design.SelectModelFile"),
        });
        viewModel.EditingInfo = file?.GetParentDirectory();
        // Model files go to HostFilePath, while images and SVG outlines go to InputFilePath.
        viewModel.HostFilePath = file?.TryGetLocalPath() ?? string.Empty;
    }
}
