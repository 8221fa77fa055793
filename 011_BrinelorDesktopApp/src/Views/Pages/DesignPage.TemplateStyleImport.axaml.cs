/*
 * Lets a template parameter take an image or an SVG contour from a file, and starts a template
 * style. Each handler takes its parameter or template from the clicked control's DataContext and
 * opens a single-file picker. It then streams the chosen file to the workspace, and any failure is
 * shown as a read error.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage
{
    private async void OnTemplateStyleImportClicked(object? sender, RoutedEventArgs e)
    {
        if (Workspace is not null
            && sender is Control { DataContext: DesignTemplateParameterViewModel parameter })
        {
            var files = await StorageProvider.OpenFilePickerAsync(new()
            {
                Title = UiText("FilePicker.SelectDesignImage"),
                AllowMultiple = false,
                FileTypeFilter = [new(UiText("FilePicker.Type.Image"))
                {
                    Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp"],
                    MimeTypes = ["image/png", "image/jpeg", "image/webp"]
                }]
            });
            var file = System.Linq.Enumerable.FirstOrDefault(files);
            if (file is null) return;

            try
            {
                // `await using` disposes the stream once the workspace call completes, so the
                // workspace must finish reading it within that call.
                await using var stream = await file.OpenReadAsync();
                // The content type comes from the lowercased extension. For example, "Photo.JPEG"
                // gives ".jpeg" and image/jpeg. Any other extension throws before the workspace is
                // called.
                var extension = System.IO.Path.GetExtension(file.Name).ToLowerInvariant();
                var contentType = extension switch
                {
                    ".png" => "image/png",
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".webp" => "image/webp",
                    _ => throw new System.IO.InvalidDataException("图片扩展名不受支持。 ")
                };
                await Workspace.SetDesignTemplateImageAsync(parameter, file.Name, contentType, stream);
            }
            catch (Exception exception)
            {
                await ShowErrorAsync(UiText("Dialog.Error.Read"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
            }
        }
    }

    private async void OnTemplateContourImportClicked(object? sender, RoutedEventArgs e)
    {
        if (Workspace is not null
            && sender is Control { DataContext: DesignTemplateParameterViewModel parameter })
        {
            var files = await StorageProvider.OpenFilePickerAsync(new()
            {
                Title = UiText("FilePicker.SelectSvgContour"),
                AllowMultiple = false,
                FileTypeFilter = [new("SVG") { Patterns = ["*.svg"], MimeTypes = [""] }]
            });
            var file = System.Linq.Enumerable.FirstOrDefault(files);
            if (file is null) return;
            try
            {
                await using var stream = await file.OpenReadAsync();
                // The SVG stream is passed on without a file name or content type.
                await Workspace.SetDesignTemplateSvgAsync(parameter, stream);
            }
            catch (Exception exception)
            {
                await ShowErrorAsync(UiText("Dialog.Error.Read"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
            }
        }
    }

    /// <summary>
    /// Starts the style for the template bound to the clicked control on the current workspace;
    /// without a workspace or a template DataContext it does nothing.
    /// </summary>
    private async void OnUseTemplateStyleClicked(object? sender, RoutedEventArgs e)
    {
        if (Workspace is not null
            && sender is Control { DataContext: DesignTemplateDefinition template })
            await StartTemplateStyleAsync(Workspace, template);
    }
}
