/*
 * Code-behind for a dialog that passes its confirm buttons to an AiCadComposeViewModel and loads
 * up to three JPEG or PNG drawings into it through the platform file picker. Each handler does
 * nothing unless the DataContext is that view model.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AiCadComposeDialog : UserControl
{
    private static readonly FilePickerFileType DrawingFiles = new("JPEG / PNG")
    {
        Patterns = ["*.jpg", "*.jpeg", "*.png"],
        MimeTypes = ["image/jpeg", "image/png"],
        AppleUniformTypeIdentifiers = ["public.jpeg", "public.png"],
    };

    public AiCadComposeDialog()
    {
        InitializeComponent();
    }

    private async void Generate_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AiCadComposeViewModel compose)
            await compose.GenerateCommand.ExecuteAsync(null);
    }

    private void Preview_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AiCadComposeViewModel compose) compose.IsPreviewOpen = false;
    }

    private async void PickDrawing_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AiCadComposeViewModel compose) return;
        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storageProvider is null) return;

        // The total is capped at three drawings: with one already attached, remaining is 2, so the
        // picker allows multiple selection and at most two picked files are read.
        var remaining = 3 - compose.Drawings.Count;
        if (remaining <= 0) return;

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Services.ControlLanguageSubscription.ResolveTexts()["AiCad.Drawing.Pick"],
            AllowMultiple = remaining > 1,
            FileTypeFilter = [DrawingFiles],
        });

        foreach (var file in files.Take(remaining))
        {
            await using var stream = await file.OpenReadAsync();
            using var buffer = new MemoryStream();
            // The size check runs before each 64 KB write, so a buffer can end up to one chunk
            // past 10 MB.
            var chunk = new byte[64 * 1024];
            int read;
            // 10 MB guard: one oversized drawing must not balloon memory.
            while ((read = await stream.ReadAsync(chunk)) > 0 && buffer.Length <= 10L * 1024 * 1024)
                await buffer.WriteAsync(chunk.AsMemory(0, read));
            // When AddDrawingAsync returns false, the remaining picked files are not read.
            if (!await compose.AddDrawingAsync(file.Name, buffer.ToArray())) break;
        }
    }
}
