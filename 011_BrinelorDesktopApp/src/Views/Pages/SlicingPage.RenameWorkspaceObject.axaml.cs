/*
 * Shows a modal dialog for renaming one workspace object on the slicing page and applies the new
 * name to the workspace view model once the dialog closes. The method finds the object by id,
 * builds a name box, a hidden validation message and Cancel/Save buttons, then awaits the dialog.
 * A local flag records whether Save succeeded, so only a valid save leads to a rename.
 */
using System.IO;
using Path = System.IO.Path;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage : ContentPage
{
    private async Task PromptRenameWorkspaceObjectAsync(Guid objectId)
    {
        // Workspace is read once here, so the lookup and the later rename use the same view model.
        var viewModel = Workspace;
        // A null view model or an unknown id both yield null, and the method then returns without
        // showing anything.
        var item = viewModel?.WorkspaceObjects.FirstOrDefault(item => item.Id == objectId);
        if (item is null)
        {
            return;
        }

        // The box starts with the current name and accepts at most 120 characters.
        var nameInput = new TextBox
        {
            Text = item.Name,
            MaxLength = 120,
            PlaceholderText = UiText("Design.ObjectName")
        };
        AutomationProperties.SetAutomationId(nameInput, "SliceObjectRenameInput");
        var validation = new TextBlock
        {
            Text = UiText("Common.NameRequired"),
            IsVisible = false,
            Foreground = Brushes.IndianRed,
            FontSize = 11
        };
        // The title label stays in row 0 by default, so these rows place the input and message
        // beneath it and the buttons in row 3.
        Grid.SetRow(nameInput, 1);
        Grid.SetRow(validation, 2);

        var cancel = DesktopPageDialogs.CreateButton(
            UiText("Common.Cancel"),
            "Pp.Theme.Button.Ghost",
            "SliceObjectRenameCancelButton");
        var save = DesktopPageDialogs.CreateButton(
            UiText("Common.Save"),
            "Pp.Theme.Button.Primary",
            "SliceObjectRenameSaveButton");

        var dialog = DesktopPageDialogs.CreateDialogWindow(
            UiText("Slicing.RenameObject"),
            width: 420,
            height: 210,
            content: new Grid
            {
                RowDefinitions = RowDefinitions.Parse("Auto,Auto,*,Auto"),
                Margin = new Thickness(24),
                RowSpacing = 8,
                Children =
                {
                    new TextBlock { Text = UiText("Design.ObjectName"), FontWeight = FontWeight.SemiBold },
                    nameInput,
                    validation,
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        [Grid.RowProperty] = 3,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { cancel, save }
                    }
                }
            });

        // Stays false when the dialog is closed by Cancel or any other means, so no rename happens
        // then.
        var saveChanges = false;
        void SaveAndClose()
        {
            // Blank or whitespace-only text keeps the dialog open and shows the message instead.
            if (string.IsNullOrWhiteSpace(nameInput.Text))
            {
                validation.IsVisible = true;
                return;
            }

            saveChanges = true;
            dialog.Close();
        }

        cancel.Click += (_, _) => dialog.Close();
        save.Click += (_, _) => SaveAndClose();
        nameInput.KeyDown += (_, keyEventArgs) =>
        {
            if (keyEventArgs.Key == Key.Enter)
            {
                SaveAndClose();
                // Marking Enter handled stops it from being processed further once Save has run.
                keyEventArgs.Handled = true;
            }
        };
        dialog.Opened += (_, _) =>
        {
            // Selecting the whole name lets typing replace it at once.
            nameInput.Focus();
            nameInput.SelectAll();
        };

        await dialog.ShowDialog(DesktopPageDialogs.GetOwner(this));
        if (saveChanges)
        {
            // viewModel is non-null here because a found item required it, and the text is passed
            // untrimmed.
            viewModel.RenameWorkspaceObject(objectId, nameInput.Text);
        }
    }
}
