/*
 * Builds the context menu for a selected design item and the rename dialog it opens. Menu items
 * bind to the editor's commands, and their enabled states are read once, when the menu is built.
 * Rename instead starts a modal dialog. The dialog writes the new name into the editor, then runs
 * either the item rename or the group rename command, and shows an error dialog if that fails.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage
{
    /// <summary>
    /// The context menu of a selected design item (ShowCadContextMenu form): rename, edit its
    /// geometry or its template's parameters, place it on the platform, show/hide and lock the items, delete. Anchored at the row's bounds when given,
    /// else at the pointer.
    /// </summary>
    private void ShowDesignItemContextMenu(Control source, CadEditorViewModel editor, Rect? placementRect = null)
    {
        // The simple editor gets its own theme. With a placement rectangle the menu drops below
        // that rectangle's left edge; without one it opens at the pointer.
        var menu = new PpContextMenu
        {
            Theme = ResolveTheme(editor.IsSimpleEditor
                ? "Pp.Theme.ContextMenu.SimpleObject"
                : "Pp.Theme.ContextMenu.Workbench"),
            Placement = placementRect is null ? PlacementMode.Pointer : PlacementMode.BottomEdgeAlignedLeft,
            PlacementRect = placementRect
        };
        AutomationProperties.SetName(menu, UiText("Design.Context.ItemMenuName"));
        AutomationProperties.SetAutomationId(menu, "CadDesignItemContextMenu");

        var rename = CreateContextMenuItem(
            UiText("Design.Context.RenameItem"),
            isEnabled: editor.IsSingleDesignItemSelected,
            automationId: "CadContextRenameItem");
        // Fire-and-forget like the group rename: the dialog runs after the menu closes.
        rename.Click += (_, _) => _ = RequestRenameCadItemAsync();
        menu.Items.Add(rename);
        // Edit needs a single selection that has an id, and receives that id as captured when the
        // menu was built.
        AddContextMenuItem(menu, UiText("Design.Context.EditItem"), editor.EditDesignItemCommand,
            editor.IsSingleDesignItemSelected && editor.SelectedDesignItemId is not null,
            editor.SelectedDesignItemId, automationId: "CadContextEditItem");
        // This command is taken from the workspace rather than the editor, so it is null when
        // there is no workspace.
        AddContextMenuItem(menu, UiText("Design.Context.EditTemplateParameters"), Workspace?.EditItemTemplateParametersCommand,
            editor.CanEditTemplateParameters, automationId: "CadContextEditTemplateParameters");
        AddContextMenuSeparator(menu);
        // Both placement entries share one command; the parameter "center" or "drop" picks the
        // action.
        AddContextMenuItem(menu, UiText("Design.Context.CenterOnPlatform"), editor.PlaceDesignContextCommand, editor.CanPlaceDesignContext, "center", "CadContextPlaceItemCenter");
        AddContextMenuItem(menu, UiText("Slicing.Context.DropToBed"), editor.PlaceDesignContextCommand, editor.CanPlaceDesignContext, "drop", "CadContextPlaceItemDrop");
        AddContextMenuSeparator(menu);
        // Visibility, lock and delete are always enabled here; those commands act on whatever is
        // selected.
        AddContextMenuItem(menu, UiText("Design.Context.ToggleItemVisibility"), editor.ToggleDesignItemVisibilityCommand, true,
            automationId: "CadContextToggleItemVisibility");
        AddContextMenuItem(menu, UiText("Design.Context.ToggleItemLock"), editor.ToggleDesignItemLockCommand, true,
            automationId: "CadContextToggleItemLock");
        AddContextMenuSeparator(menu);
        AddContextMenuItem(menu, UiText("Common.Delete"), editor.RequestDeleteDesignItemCommand, true,
            automationId: "CadContextDeleteItem");

        source.ContextMenu = menu;
        menu.Open(source);
    }

    /// <summary>
    /// Asks for a new name (the custom-shape rename dialog's form) and renames the selected design
    /// item, else the active group, through the editor's rename commands. Nothing happens without
    /// either, or when the dialog is cancelled.
    /// </summary>
    private async Task RequestRenameCadItemAsync()
    {
        // The target is fixed at the start: a single selected item is renamed, otherwise the
        // active group; with neither, nothing happens.
        if (Workspace?.CadEditor is not { } editor) return;
        var isItem = editor.IsSingleDesignItemSelected;
        if (!isItem && !editor.HasActiveGroup) return;

        var input = new PpTextField
        {
            Theme = ResolveTheme("Pp.Theme.TextField.Default"),
            Label = UiText(isItem ? "Design.ItemName" : "Design.GroupName"),
            Text = isItem ? editor.DesignItemName : editor.ActiveGroup?.Name ?? string.Empty,
            MaxLength = 100,
            InputAutomationId = "CadItemRenameInput",
            SelectAllOnFocus = true
        };
        AutomationProperties.SetAutomationId(input, "CadItemRenameField");
        var cancel = DesktopPageDialogs.CreateButton(UiText("Common.Cancel"), "Pp.Theme.Button.Ghost", "CadItemRenameCancel");
        var save = DesktopPageDialogs.CreateButton(UiText("Common.Save"), "Pp.Theme.Button.Primary", "CadItemRenameSave");
        // Declared null! so the button handlers, wired before the window exists, can close it;
        // they can only run once the dialog is shown.
        Window dialog = null!;
        // Only Save sets this, so Cancel and closing the window both end ShowDialog without
        // renaming.
        var shouldSave = false;
        cancel.Click += (_, _) => dialog.Close();
        save.Click += (_, _) =>
        {
            shouldSave = true;
            dialog.Close();
        };
        dialog = DesktopPageDialogs.CreateDialogWindow(
            UiText(isItem ? "Design.Context.RenameItem" : "Design.Context.RenameGroup"),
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
        dialog.Opened += (_, _) => input.FocusInput();
        await dialog.ShowDialog(DesktopPageDialogs.GetOwner(this));
        // While the modal was open another editor may have taken over; the rename is then dropped.
        if (!shouldSave || !ReferenceEquals(Workspace?.CadEditor, editor)) return;

        try
        {
            if (isItem)
            {
                // The name must be set on the editor before the command runs, because the command
                // reads it from there; null text becomes an empty string.
                editor.DesignItemName = input.Text ?? string.Empty;
                editor.RenameDesignItemCommand.Execute(null);
            }
            else
            {
                editor.GroupName = input.Text ?? string.Empty;
                // The group rename is awaited, so its failures also reach the catch below.
                await editor.RenameCadGroupCommand.ExecuteAsync(null);
            }
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Rename"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
        }
    }
}
