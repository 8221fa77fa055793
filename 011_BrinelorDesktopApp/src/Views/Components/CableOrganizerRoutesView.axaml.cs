/*
 * Code-behind that turns Up and Down key presses on the rows into the view model's selection-move
 * command, then focuses whichever PpButton is selected afterwards.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using System.Linq;
using Avalonia.VisualTree;

namespace Brinelor.Desktop.App.Views.Components;

public partial class CableOrganizerRoutesView : UserControl
{
    public CableOrganizerRoutesView()
    {
        InitializeComponent();
    }

    private void Rows_KeyDown(object? sender, KeyEventArgs args)
    {
        if (DataContext is not CableOrganizerRoutesViewModel route ||
            route.MoveSelectionCommand is null ||
            args.Key is not (Key.Up or Key.Down))
        {
            return;
        }

        // Up passes -1 and Down +1 to both CanExecute and Execute.
        var direction = args.Key == Key.Up ? -1 : 1;
        if (!route.MoveSelectionCommand.CanExecute(direction))
            return;

        route.MoveSelectionCommand.Execute(direction);
        // Skipped when CanExecute refuses, so that key press stays unhandled.
        args.Handled = true;
        if (sender is not Control list)
            return;

        // Posted at Background priority so the selected-button search runs after the selection
        // change has been processed.
        Dispatcher.UIThread.Post(() =>
            list.GetVisualDescendants()
                .OfType<PpButton>()
                .FirstOrDefault(b => b.IsSelected)?
                .Focus(NavigationMethod.Directional), DispatcherPriority.Background);
    }
}
