/*
 * Handles the design page's commands: creating a design, importing a model, opening and removing
 * recent designs, renaming a custom shape, and attaching a local model file to a template
 * parameter. Each handler reads Workspace first and returns quietly when it is null, then passes
 * the real work to the workspace view model or its CAD editor. Creating a design and opening a
 * recent one first await the unsaved-changes confirmation and stop if it returns false. Errors
 * from the workspace calls are caught and shown as a localized error dialog.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.Views.Pages;

/// <summary>
/// 负责设计页命令处理、文件导入导出、历史打开与右键菜单逻辑。
/// </summary>
public sealed partial class DesignPage
{
    private async void NewCad_Click(object? sender, RoutedEventArgs e)
    {
        var workspace = Workspace;
        if (workspace is null)
        {
            return;
        }
        // The discard check runs before creation, so a declined prompt leaves the current design
        // untouched.
        if (!await ConfirmDiscardUnsavedCadChangesAsync(workspace))
        {
            return;
        }

        try
        {
            await workspace.CreateNewCadDesignAsync();
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.New"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void ImportCad_Click(object? sender, RoutedEventArgs e)
    {
        var workspace = Workspace;
        if (workspace is null)
        {
            return;
        }

        // The picker allows a single file. Cancelling returns an empty list, which FirstOrDefault
        // turns into null and the handler then returns.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("FilePicker.SelectCadImport"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(UiText("FilePicker.Type.Model3D"))
                {
                    Patterns = ["*.stl", "*.obj", "*.3mf"]
                }
            ]
        });

        var file = files.FirstOrDefault();
        if (file is null)
        {
            return;
        }

        try
        {
            // The file is opened from its local path inside the try block, so a missing or
            // unreadable file is reported through the import error dialog.
            await workspace.ImportCadModelFileAsync(file.Name, File.OpenRead(file.Path.LocalPath));
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Import"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void OpenRecentCad_Click(object? sender, RoutedEventArgs e)
    {
        var workspace = Workspace;
        // The conditions short-circuit in order, so the confirmation prompt appears only when a
        // workspace exists and the clicked control is bound to a recent project.
        if (workspace is not null
            && sender is Control { DataContext: RecentCadDesignProject project }
            && await ConfirmDiscardUnsavedCadChangesAsync(workspace))
        {
            await OpenRecentCadAsync(workspace, project);
        }
    }

    private async Task OpenRecentCadAsync(MainWindowViewModel workspace, RecentCadDesignProject project)
    {
        try
        {
            await workspace.OpenRecentCadDesignAsync(project, true);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Open"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
            // The recent list is reloaded only after a failed open, once the error display has
            // completed.
            await workspace.RefreshRecentCadDesignsAsync();
        }
    }

    private async void RemoveRecentCad_Click(object? sender, RoutedEventArgs e)
    {
        // Removal asks for no confirmation and does not touch unsaved changes.
        if (Workspace is { } workspace
            && sender is Control { DataContext: RecentCadDesignProject project })
        {
            try
            {
                await workspace.RemoveRecentCadDesignAsync(project);
            }
            catch (Exception exception)
            {
                await ShowErrorAsync(UiText("Dialog.Error.Remove"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
            }
        }
    }

    private async void RenameShape_Click(object? sender, RoutedEventArgs e)
    {
        // The summary is captured before the dialog opens, so the rename uses this Id even if the
        // selection changes while the dialog is shown.
        if (Workspace?.CadEditor.SelectedCustomShape is not { } summary)
        {
            return;
        }

        var input = new PpTextField
        {
            Theme = ResolveTheme("Pp.Theme.TextField.Default"),
            Label = UiText("Design.ShapeName"),
            Text = summary.Name,
            MaxLength = 100,
            InputAutomationId = "CadCustomShapeRenameInput",
            SelectAllOnFocus = true
        };
        AutomationProperties.SetAutomationId(input, "CadCustomShapeRenameField");
        var cancel = DesktopPageDialogs.CreateButton(UiText("Common.Cancel"), "Pp.Theme.Button.Ghost", "CadCustomShapeRenameCancel");
        var save = DesktopPageDialogs.CreateButton(UiText("Common.Save"), "Pp.Theme.Button.Primary", "CadCustomShapeRenameSave");
        // The dialog is declared before the button handlers so that their lambdas can capture it.
        // It is assigned before it is shown, so no click can see the null value.
        Window dialog = null!;
        // Only the Save button sets this flag. Closing through Cancel or the window frame leaves
        // it false, so nothing is renamed.
        var shouldSave = false;
        cancel.Click += (_, _) => dialog.Close();
        save.Click += (_, _) =>
        {
            shouldSave = true;
            dialog.Close();
        };
        dialog = DesktopPageDialogs.CreateDialogWindow(
            UiText("Design.RenameMyShape"),
            460,
            230,
            new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 16,
                Children =
                {
                    input,
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { cancel, save }
                    }
                }
            });
        // Focus is moved once the window has opened, so the name text is selected and ready to
        // type over.
        dialog.Opened += (_, _) => input.FocusInput();

        // Execution pauses here until the modal dialog closes.
        await dialog.ShowDialog(DesktopPageDialogs.GetOwner(this));
        // Workspace is read again because it may have been cleared while the dialog was open.
        if (!shouldSave || Workspace is not { } workspace)
        {
            return;
        }

        try
        {
            // The field's MaxLength of 100 is the only length limit applied here. The text is
            // passed as entered.
            await workspace.CadEditor.RenameCustomShapeAsync(summary.Id, input.Text);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Rename"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void PickOnlineModel_Click(object? sender, RoutedEventArgs e)
    {
        // The target parameter comes from the DataContext of the clicked control.
        if (Workspace is not { } workspace
            || sender is not Control { DataContext: DesignTemplateParameterViewModel parameter })
        {
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("FilePicker.SelectOnlineModel"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(UiText("FilePicker.Type.Model3D"))
                {
                    Patterns = ["*.stl", "*.obj", "*.3mf"],
                    MimeTypes = ["model/stl", "model/obj", "model/3mf", "application/octet-stream"]
                }
            ]
        });
        var file = files.FirstOrDefault();
        if (file is null)
        {
            return;
        }

        try
        {
            // Because of "await using", the stream is disposed after the workspace call finishes
            // or throws.
            await using var stream = await file.OpenReadAsync();
            // The content type comes from the lowercased extension. For example, "Part.STL" gives
            // ".stl", which maps to "model/stl". Any other extension throws an
            // InvalidDataException, which is caught below and shown as a read error.
            var contentType = Path.GetExtension(file.Name).ToLowerInvariant() switch
            {
                ".stl" => "model/stl",
                ".obj" => "model/obj",
                ".3mf" => "model/3mf",
                _ => throw new InvalidDataException("模型扩展名不受支持。 ")
            };
            await workspace.SetDesignTemplateFileAsync(parameter, file.Name, contentType, stream);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Read"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
        }
    }
}
