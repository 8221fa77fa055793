/*
 * Up and Down keys in the rows list move the view model's selection by one step, and keyboard
 * focus then follows to the newly selected PpButton. The handler passes -1 or +1 to
 * MoveSelectionCommand and then defers the focus search.
 */
using System.Linq;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

/// <summary>
/// Konce navíječe kabelu: klávesy ↑ / ↓ v seznamu <c>Rows</c> posouvají výběr a focus přejde na vybraný <see cref="PpButton"/>.
/// </summary>
public partial class CableWinderEndsView : UserControl
{
    public CableWinderEndsView()
    {
        InitializeComponent();
    }

    private void Rows_KeyDown(object? sender, KeyEventArgs args)
    {
        if (DataContext is not CableWinderEndsViewModel vm || vm.MoveSelectionCommand is null)
        {
            return;
        }

        if (args.Key != Key.Up && args.Key != Key.Down)
        {
            return;
        }

        var delta = args.Key == Key.Up ? -1 : 1;
        // If the command refuses the step, the handler returns before marking the key handled, so
        // the key keeps its default behaviour.
        if (!vm.MoveSelectionCommand.CanExecute(delta))
        {
            return;
        }

        vm.MoveSelectionCommand.Execute(delta);
        args.Handled = true;

        if (sender is Control list)
        {
            // The search is posted at Background priority so that it runs after the selection
            // change has reached the buttons' IsSelected.
            Dispatcher.UIThread.Post(() =>
            {
                list.GetVisualDescendants()
                    .OfType<PpButton>()
                    .FirstOrDefault(b => b.IsSelected)
                    ?.Focus(NavigationMethod.Directional);
            }, DispatcherPriority.Background);
        }
    }
}
