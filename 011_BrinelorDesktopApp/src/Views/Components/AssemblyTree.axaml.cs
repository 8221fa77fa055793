/*
 * Code-behind for a tree of assembly rows that passes clicks and selection changes on to the
 * editor view model. Each handler takes the row from the sender's DataContext and the view model
 * from this control's DataContext, then calls one view model method. The purpose button instead
 * builds a context menu on each click from the row's purpose options.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.ViewModels;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AssemblyTree : UserControl
{
    public AssemblyTree()
    {
        InitializeComponent();
    }

    private void Expand_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: AssemblyPartChoice row }
            && DataContext is CadEditorViewModel vm)
            vm.ToggleAssemblyTree(row);

        // Handled is set even when the row or view model does not match, so the click stops
        // routing to parent controls either way.
        e.Handled = true;
    }

    private void Purpose_Click(object? sender, RoutedEventArgs e)
    {
        // Unlike the other handlers, a failed match returns before Handled is set, so the click
        // keeps routing.
        if (sender is not Control { DataContext: AssemblyPartChoice row } c
            || DataContext is not CadEditorViewModel vm)
            return;

        // The menu is rebuilt on every click, so it always lists the row's current PurposeOptions.
        var menu = new Brinelor.Desktop.App.Controls.PpContextMenu
        {
            Theme = this.FindResource("Pp.Theme.ContextMenu.Workbench") as Avalonia.Styling.ControlTheme,
        };

        foreach (var option in row.PurposeOptions)
        {
            var menuItem = new Brinelor.Desktop.App.Controls.PpContextMenuItem
            {
                Theme = this.FindResource("Pp.Theme.ContextMenu.Item") as Avalonia.Styling.ControlTheme,
                Header = option.Label,
            };
            // The automation id joins the row's purpose id and the option value with a dot.
            Avalonia.Automation.AutomationProperties.SetAutomationId(
                menuItem,
                string.Concat(row.PurposeAutomationId, ".", option.Value));
            Avalonia.Automation.AutomationProperties.SetName(menuItem, option.Label);
            // The cast to CadPartPurpose runs when the item is clicked, not when the menu is
            // built.
            menuItem.Click += (_, _) => vm.SetAssemblyRowPurpose(row, (CadPartPurpose)option.Value!);
            menu.Items.Add(menuItem);
        }

        // Assigning the menu replaces any menu left on this control by an earlier click.
        c.ContextMenu = menu;
        menu.Open(c);
        e.Handled = true;
    }

    private void Purpose_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Only a selected PpTabItem whose Value is a CadPartPurpose updates the row; any other
        // selection is ignored but still marked handled.
        if (sender is Brinelor.Desktop.App.Controls.PpSelectBox { DataContext: AssemblyPartChoice row }
            && ((Brinelor.Desktop.App.Controls.PpSelectBox)sender).SelectedItem is Brinelor.Desktop.App.Controls.PpTabItem
                { Value: CadPartPurpose purpose }
            && DataContext is CadEditorViewModel vm)
            vm.SetAssemblyRowPurpose(row, purpose);

        e.Handled = true;
    }

    private void Ground_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: AssemblyPartChoice row }
            && DataContext is CadEditorViewModel vm)
            vm.ToggleAssemblyRowGround(row);
        e.Handled = true;
    }

    private void Visibility_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: AssemblyPartChoice row }
            && DataContext is CadEditorViewModel vm)
            vm.ToggleAssemblyRowVisibility(row);
        e.Handled = true;
    }

    private void Connect_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: AssemblyPartChoice row }
            && DataContext is CadEditorViewModel vm)
            vm.ConnectAssemblyRow(row);
        e.Handled = true;
    }

    private void Register_Click(object? sender, RoutedEventArgs e)
    {
        // This handler matches an AssemblySourceChoice row, unlike the AssemblyPartChoice rows
        // used above.
        if (sender is Control { DataContext: AssemblySourceChoice row }
            && DataContext is CadEditorViewModel vm)
            vm.RegisterAssemblyRow(row);
        e.Handled = true;
    }
}
