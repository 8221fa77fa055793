/*
 * Event handlers for the design page. They open file pickers and pass the chosen file to the
 * workspace view model, remove, save and rename recent CAD projects, and export the CAD model.
 * They also route a product card's template to the CAD designer, the online wizard or the
 * parameter view, and forward viewport sub-part picks. Each click handler first reads Workspace
 * and returns when it is null. The picker call stays outside the try block, and only the workspace
 * calls sit inside it. A workspace exception is shown through ShowErrorAsync with text that
 * DesktopErrorPresentation formats in the current language, instead of leaving the async void
 * handler.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content.DesignTemplates;
using Brinelor.Desktop.Content;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.Views.Pages;

// Handlers (and RenameRecentCadAsync, read only by RenameRecentCad_Click) moved unchanged out of DesignPage.CadProjectFiles/.CreateDesign/.Commands/DesignPage.axaml.cs: no markup or code wires them
// (their only wiring stood in the checked-in XAML builders DesignPage.10/.24, both left out). Left out of the build (011_remove.txt).
public sealed partial class DesignPage : ContentPage
{

    /// <summary>
    /// Picks one BMP image and hands its local path to the workspace as the design template's file.
    /// </summary>
    private async void SelectDesignTemplateImage_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel)
        {
            return;
        }

        // The page's StorageProvider is read once, and the picker is awaited before any workspace
        // call.
        IStorageProvider storageProvider = StorageProvider;

        IReadOnlyList<IStorageFile> files = await storageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = UiText("FilePicker.SelectDesignTemplateImage"),
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(UiText("FilePicker.Type.ImageFiles"))
                    {
                        // Only .bmp and .dib files, with the image/bmp MIME type, are offered; no
                        // other image format passes this filter.
                        Patterns = ["*.bmp", "*.dib"],
                        MimeTypes = ["image/bmp"]
                    }
                ]
            });

        // A cancelled picker gives an empty list and ends here silently. A picked file with no
        // local path (TryGetLocalPath returning null) is also dropped without a message, because
        // the workspace takes a path, not a stream.
        if (files.FirstOrDefault()?.TryGetLocalPath() is not { } path)
        {
            return;
        }

        // The image goes through SelectDesignTemplateFile, the same call the model-file handler
        // below uses.
        try
        { viewModel.SelectDesignTemplateFile(path); }
        catch (Exception exception)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.Open"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Picks one SVG file for the design template's vector source; built like the image handler,
    /// with a different filter and target call.
    /// </summary>
    private async void SelectDesignTemplateSvg_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel)
        {
            return;
        }

        IStorageProvider storageProvider = StorageProvider;

        IReadOnlyList<IStorageFile> files = await storageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = UiText("FilePicker.SelectDesignTemplateSvg"),
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(UiText("FilePicker.Type.Svg"))
                    {
                        // The filter offers the *.svg pattern with the image/svg+xml MIME type.
                        Patterns = ["*.svg"],
                        MimeTypes = ["image/svg+xml"]
                    }
                ]
            });

        if (files.FirstOrDefault()?.TryGetLocalPath() is not { } path)
        {
            return;
        }

        // SVG paths go to SelectDesignTemplateVectorFile rather than SelectDesignTemplateFile.
        try
        { viewModel.SelectDesignTemplateVectorFile(path); }
        catch (Exception exception)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.Open"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Picks one model file (STEP, BREP, STL, 3MF or a .polomodel package) and passes its local
    /// path to SelectDesignTemplateFile. With AllowMultiple false, only the first entry of the
    /// result is read.
    /// </summary>
    private async void SelectDesignTemplateFile_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel)
        {
            return;
        }

        IStorageProvider storageProvider = StorageProvider;

        IReadOnlyList<IStorageFile> files = await storageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = UiText("FilePicker.SelectDesignTemplateFile"),
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(UiText("FilePicker.Type.Step"))
                    {
                        // Each format has its own filter entry, so the picker lists five choosable
                        // types; the .polomodel package is declared as application/zip.
                        Patterns = ["*.step", "*.stp"],
                        MimeTypes = ["application/step"]
                    },
                    new FilePickerFileType(UiText("FilePicker.Type.Brep"))
                    {
                        Patterns = ["*.brep", "*.brp"],
                        MimeTypes = ["application/x-brep"]
                    },
                    new FilePickerFileType(UiText("FilePicker.Type.Stl"))
                    {
                        Patterns = ["*.stl"],
                        MimeTypes = ["model/stl"]
                    },
                    new FilePickerFileType(UiText("FilePicker.Type.3mf"))
                    {
                        Patterns = ["*.3mf"],
                        MimeTypes = ["model/3mf"]
                    },
                    new FilePickerFileType(UiText("FilePicker.Type.ModelPackage"))
                    {
                        Patterns = ["*.polomodel"],
                        MimeTypes = ["application/zip"]
                    }
                ]
            });

        // A cancelled picker or a file without a local path ends the handler without any message.
        if (files.FirstOrDefault()?.TryGetLocalPath() is not { } path)
        {
            return;
        }

        try { viewModel.SelectDesignTemplateFile(path); }
        catch (Exception exception)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.Open"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Removes the recent CAD entry behind the clicked control and makes the removal's result the
    /// current project path.
    /// </summary>
    private async void RemoveRecentCadDesign_OnClick(
        object? sender,
        RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel)
        {
            return;
        }

        try
        {
            // The result of the removal becomes the current project path selection. A sender with
            // no RecentCadDesignProject context passes null to the removal.
            viewModel.SelectCurrentCadProjectPath(
                await viewModel.RemoveRecentCadDesignAsync(
                    (sender as Control)?.DataContext as RecentCadDesignProject));
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.Open"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Saves the open CAD design and reports a failed result or a thrown exception in a dialog.
    /// </summary>
    private async void SaveCad_Click(object? sender, RoutedEventArgs e)
    {
        var workspace = Workspace;
        if (workspace is null)
        {
            return;
        }

        try
        {
            var result = await workspace.SaveCurrentCadAsync();
            // A null result and a successful one both show nothing; only a result with Success
            // false is reported.
            if (result is not null && !result.Success)
            {
                // The dialog title follows the operation kind. Cancelled and VersionConflict get
                // their own titles, and any other failure uses the generic save error. The body
                // text comes from ResolveCadOperationText either way.
                await ShowErrorAsync(
                    result.Operation switch
                    {
                        TorviNia.Core.Mutations.CadOperationResultKind.Cancelled => UiText("Dialog.Title.Cancel"),
                        TorviNia.Core.Mutations.CadOperationResultKind.VersionConflict => UiText("Dialog.Title.Conflict"),
                        _ => UiText("Dialog.Error.Save")
                    },
                    ResolveCadOperationText(result));
            }
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Save"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Acts only when the clicked control's DataContext is a RecentCadDesignProject; otherwise the
    /// click does nothing.
    /// </summary>
    private async void RenameRecentCad_Click(object? sender, RoutedEventArgs e)
    {
        if (Workspace is { } workspace
            && sender is Control { DataContext: RecentCadDesignProject project })
        {
            await RenameRecentCadAsync(workspace, project);
        }
    }

    /// <summary>
    /// Only cards whose view model reports IsAvailableForCreation react. A card with a null
    /// Template also stops here, before any style picker or routing.
    /// </summary>
    private async void OnPreview(object? sender, RoutedEventArgs e)
    {
        if (Workspace is null || sender is not Control { DataContext: DesignTemplateCardViewModel { IsAvailableForCreation: true } card })
            return;

        var template = card.Template;
        if (template is null)
            return;
        try
        {
            // Templates with a choice set open their style dialog directly from the product card.
            if (Workspace.TryOpenTemplateStylePicker(template))
                return;

            // opensInCad is true for the three listed text-signage ids, or when any
            // BuiltInLocalTemplateProvider start lookup finds the id. The || chain stops at the
            // first lookup that matches.
            var templateId = template.Id;
            var opensInCad = templateId is "text-signage.name-tag" or "text-signage.desk-sign" or "text-signage.qr-stand"
                || BuiltInLocalTemplateProvider.DoorSignStart(templateId).HasValue
                || BuiltInLocalTemplateProvider.StorageLabelStart(templateId) is not null
                || BuiltInLocalTemplateProvider.StorageBoxStart(templateId) is not null
                || BuiltInLocalTemplateProvider.DeskTrayStart(templateId) is not null
                || BuiltInLocalTemplateProvider.PenHolderStart(templateId) is not null
                || BuiltInLocalTemplateProvider.LiddedBoxStart(templateId) is not null
                || BuiltInLocalTemplateProvider.DeviceStandStart(templateId) is not null
                || BuiltInLocalTemplateProvider.CableOrganizerStart(templateId) is not null
                || BuiltInLocalTemplateProvider.CableWinderStart(templateId) is not null
                || BuiltInLocalTemplateProvider.HeadphoneStandStart(templateId) is not null
                || BuiltInLocalTemplateProvider.SoapDishStart(templateId) is not null
                || BuiltInLocalTemplateProvider.SpongeRackStart(templateId) is not null
                || BuiltInLocalTemplateProvider.ToothbrushRackStart(templateId) is not null
                || BuiltInLocalTemplateProvider.BagClipStart(templateId) is not null
                || BuiltInLocalTemplateProvider.LightHookStart(templateId) is not null
                || BuiltInLocalTemplateProvider.KnobPullStart(templateId) is not null
                || BuiltInLocalTemplateProvider.TubeCapStart(templateId) is not null
                || BuiltInLocalTemplateProvider.ShimWedgeStart(templateId) is not null
                || BuiltInLocalTemplateProvider.PlantLabelStart(templateId) is not null
                || BuiltInLocalTemplateProvider.PlanterStart(templateId) is not null
                || BuiltInLocalTemplateProvider.PlantClipStart(templateId) is not null
                || BuiltInLocalTemplateProvider.FlowerFrogStart(templateId) is not null
                || BuiltInLocalTemplateProvider.PictureFrameStart(templateId) is not null
                || BuiltInLocalTemplateProvider.HolidayPendantStart(templateId) is not null
                || BuiltInLocalTemplateProvider.PatternCoasterStart(templateId) is not null
                || BuiltInLocalTemplateProvider.PhotoPlaqueStart(templateId) is not null
                || BuiltInLocalTemplateProvider.CookieCutterStart(templateId) is not null
                || BuiltInLocalTemplateProvider.HandStampStart(templateId) is not null
                || BuiltInLocalTemplateProvider.StencilStart(templateId) is not null
                || BuiltInLocalTemplateProvider.EmbossToolStart(templateId) is not null
                || BuiltInLocalTemplateProvider.NapkinRingStart(templateId) is not null
                || BuiltInLocalTemplateProvider.BookmarkStart(templateId) is not null
                || BuiltInLocalTemplateProvider.BearingHousingStart(templateId) is not null
                || BuiltInLocalTemplateProvider.BushingStart(templateId) is not null
                || BuiltInLocalTemplateProvider.SplitCollarStart(templateId) is not null;

            // The order decides the route. A card whose id matches a CAD start opens the CAD
            // designer even if it is an online template. Otherwise an online card opens its
            // wizard, and any other template is selected for the parameter view.
            if (opensInCad)
                await Workspace.StartTemplateCadDesignAsync(template);
            else if (card.IsOnlineTemplate)
                await Workspace.OpenOnlineTemplateWizardAsync(template);
            else
                Workspace.SelectDesignTemplate(template);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Open"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Runs when the online template preview completes a path and asks the workspace to generate
    /// the preview.
    /// </summary>
    private async void OnlineTemplatePreview_OnPathCompleted(object? sender, OnlineTemplatePathCompletedEventArgs eventArgs)
    {
        if (Workspace is null)
        {
            return;
        }

        // A cancelled generation (OperationCanceledException) is dropped silently. Every other
        // exception is shown with GetOnlineTemplateErrorMessage rather than
        // DesktopErrorPresentation.
        try
        {
            await Workspace.GenerateOnlineTemplatePreviewAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Preview"), GetOnlineTemplateErrorMessage(exception));
        }
    }

    /// <summary>
    /// Exports the current CAD model to a file the user names; STL, OBJ and 3MF are offered, with
    /// stl as the default extension.
    /// </summary>
    private async void ExportCad_Click(object? sender, RoutedEventArgs e)
    {
        var workspace = Workspace;
        if (workspace is null)
        {
            return;
        }

        // The suggested name is the open document's name, or the preview placeholder text when no
        // document is open.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = UiText("FilePicker.ExportCadModel"),
            SuggestedFileName = workspace.CadEditor.Document?.Name ?? UiText("Design.PreviewPlaceholder"),
            DefaultExtension = "stl",
            FileTypeChoices =
            [
                new FilePickerFileType("STL")
                {
                    Patterns = ["*.stl"]
                },
                new FilePickerFileType("OBJ")
                {
                    Patterns = ["*.obj"]
                },
                new FilePickerFileType("3MF")
                {
                    Patterns = ["*.3mf"]
                }
            ]
        });
        // Cancelling the save picker returns null and ends the export without writing.
        if (file is null)
        {
            return;
        }

        try
        {
            // The await using disposes the write stream when the try block is left, also when the
            // export throws, before the catch shows its dialog.
            await using var stream = await file.OpenWriteAsync();
            // The format is chosen from the saved name's extension, which Path.GetExtension
            // returns with its dot; for example "plate.3mf" gives ".3mf".
            await workspace.ExportCadModelAsync(Path.GetExtension(file.Name), stream);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Export"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Shows a modal rename dialog pre-filled with the project name, and renames only when Save was
    /// clicked.
    /// </summary>
    private async Task RenameRecentCadAsync(MainWindowViewModel workspace, RecentCadDesignProject project)
    {
        // MaxLength caps the typed title at 180 characters. SelectAllOnFocus together with the
        // Opened focus below selects the old name, so typing replaces it.
        var input = new PpTextField
        {
            Theme = ResolveTheme("Pp.Theme.TextField.Default"),
            Label = UiText("Design.ProjectTitle"),
            Text = project.Name,
            MaxLength = 180,
            InputAutomationId = "RecentCadRenameInput",
            SelectAllOnFocus = true
        };
        AutomationProperties.SetAutomationId(input, "RecentCadRenameField");

        var cancel = DesktopPageDialogs.CreateButton(UiText("Common.Cancel"), "Pp.Theme.Button.Ghost", "RecentCadRenameCancel");
        var save = DesktopPageDialogs.CreateButton(UiText("Common.Save"), "Pp.Theme.Button.Primary", "RecentCadRenameSave");
        // The button lambdas capture dialog before it is assigned, which works because they can
        // only run once the window is shown.
        Window dialog = null!;
        // shouldSave stays false for Cancel and for closing the window, so both of them leave the
        // name unchanged.
        var shouldSave = false;
        cancel.Click += (_, _) => dialog.Close();
        save.Click += (_, _) =>
        {
            shouldSave = true;
            dialog.Close();
        };
        dialog = DesktopPageDialogs.CreateDialogWindow(
            UiText("Design.RenameRecentCad"),
            520,
            200,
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
        dialog.Opened += (_, _) => input.FocusInput();
        await dialog.ShowDialog(DesktopPageDialogs.GetOwner(this));
        // Reached after the modal closes; without a Save click nothing is written.
        if (!shouldSave)
        {
            return;
        }

        try
        {
            // The text is passed as typed; it is only limited by the field's length cap.
            await workspace.RenameRecentCadDesignAsync(project, input.Text);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync("标题未保存", DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Imports one SVG file into the CAD editor's plain SVG editor.
    /// </summary>
    private async void ImportCadSvgEditButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } workspace)
            return;

        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("FilePicker.ImportSvg"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(UiText("FilePicker.Type.Svg")) { Patterns = ["*.svg"] }
            ]
        });
        // Unlike the template pickers, this handler needs no local path. It reads the storage file
        // itself, so a picked file without a local path still imports.
        if (files.FirstOrDefault() is not { } file)
            return;

        try
        {
            // ReadStorageFileAsync is given a limit of 10 * 1024 * 1024 = 10,485,760 bytes.
            // Reading and opening both sit inside the try, so a failure from either shows the
            // import error.
            workspace.CadEditor.OpenPlainSvgEditor(file.Name, await ReadStorageFileAsync(file, 10 * 1024 * 1024));
        }
        catch (Exception error)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Import"),
                DesktopErrorPresentation.Format(error, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Forwards a viewport object pick to the CAD editor as a template sub-part pick. A pick
    /// without a hit point, or without a workspace, is ignored.
    /// </summary>
    private void CadPreview_OnObservationObjectPicked(object? sender, WorkspaceObjectSelectedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel
            || eventArgs.HitPoint is not { } hitPoint)
        {
            return;
        }

        // Both the picked object's id and the hit point are passed, so the editor gets where on
        // the object the pick landed.
        viewModel.CadEditor.PickTemplateSubPart(eventArgs.ObjectId, hitPoint);
    }
}
