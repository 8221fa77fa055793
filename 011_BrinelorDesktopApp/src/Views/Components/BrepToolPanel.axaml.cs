/*
 * Code-behind for a panel that follows its CadEditorViewModel data context. It resets the scroll
 * position when the active tool changes and tells the model whether any numeric editor holds
 * uncommitted text. It also reads a user-chosen STL file of up to 4 MiB and passes it to the model
 * for inspection. Each await is followed by a check that the context and export baseline still
 * match, so late results are dropped.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

public sealed partial class BrepToolPanel : UserControl
{
    private CadEditorViewModel? _observed;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous model first, so an old context can no longer reset this panel's
        // scroll.
        if (_observed is not null) _observed.PropertyChanged -= Model_OnPropertyChanged;
        _observed = DataContext as CadEditorViewModel;
        if (_observed is not null) _observed.PropertyChanged += Model_OnPropertyChanged;
    }

    private void Model_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Either change swaps the panel content, so the scroll returns to the top.
        if (e.PropertyName is nameof(CadEditorViewModel.ActiveBrepTool)
            or nameof(CadEditorViewModel.BrepToolTypeKey))
            BrepToolScroll.Offset = default;
    }

    private void Number_OnDraftChanged(object? sender, EventArgs e)
    {
        // Every descendant editor is checked, not just the sender, so the flag stays true while
        // any editor has unsaved text.
        if (DataContext is CadEditorViewModel model)
            model.SetBrepDraftText(this.GetVisualDescendants()
                .OfType<PpNumericEditor>()
                .Any(x => x.HasUncommittedText));
    }

    private async void InspectStl_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CadEditorViewModel model
            || !model.CanInspectBrepExport
            || TopLevel.GetTopLevel(this) is not { } top)
            return;

        // Captured before the picker opens; a changed baseline later marks the chosen file as
        // stale.
        var baseline = model.BrepExportBaseline;
        try
        {
            var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = ControlLanguageSubscription.ResolveTexts()["Brep.ExportInspection.Open"],
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("STL")
                    {
                        Patterns = ["*.stl"]
                    }
                ]
            });

            var file = files.FirstOrDefault();
            if (file is null || DataContext != model || baseline != model.BrepExportBaseline)
                return;

            await using var stream = await file.OpenReadAsync();
            using var memory = new MemoryStream();
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                // The limit is 4,194,304 bytes; one byte more throws here and is reported as a
                // read failure.
                if (memory.Length + read > 4L * 1024 * 1024)
                    throw new InvalidDataException("EXPORT_ARTIFACT_LIMIT");
                memory.Write(buffer, 0, read);
            }

            if (DataContext == model)
                await model.InspectBrepExportAsync(memory.ToArray(), baseline);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Cancellation is ignored, and other failures reach the model only if it is still the
            // data context.
            if (DataContext == model)
                model.ReportBrepExportReadFailure(baseline, ex);
        }
    }
}
