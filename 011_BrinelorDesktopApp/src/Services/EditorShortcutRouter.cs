/*
 * Decides whether a key press on an editor page becomes an editor command, and runs it. TryExecute
 * drops the key in this order: if it is already handled, comes from a text field, menu or popup,
 * arrives while the page is hidden or from outside the page, matches no shortcut, or arrives while
 * a dialog or popup is open under the top level. Only then does it ask the caller's lookup for a
 * command. IsTextOrLocalInput and HasBlockingOverlay are shared with the canvas key dispatcher.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.Services;

internal static class EditorShortcutRouter
{
    /// <summary>
    /// A null or non-visual source counts as local input and blocks the shortcut. The source and
    /// each of its visual ancestors are tested, so a key from anything nested in a text box or a
    /// popup root is left to that control.
    /// </summary>
    internal static bool IsTextOrLocalInput(object? source) => source is not Avalonia.Visual source_visual
        || source_visual.GetVisualAncestors().Prepend(source_visual).OfType<Avalonia.Controls.Control>()
            .Any(control => control is Avalonia.Controls.TextBox or Avalonia.Controls.NumericUpDown
                or Avalonia.Controls.ComboBox or Avalonia.Controls.Slider
                or Avalonia.Controls.SelectableTextBlock or Controls.PpTextField
                or AvaloniaEdit.TextEditor or AvaloniaEdit.Editing.TextArea
                or Avalonia.Controls.MenuItem or Avalonia.Controls.Menu
                or Avalonia.Controls.Primitives.PopupRoot);

    /// <summary>
    /// Visual and logical descendants are combined, so a control reachable through either tree is
    /// checked. Only visible controls count, and an open context menu attached to an ordinary
    /// control also blocks.
    /// </summary>
    internal static bool HasBlockingOverlay(Avalonia.Controls.Control root) =>
        root.GetVisualDescendants().OfType<Avalonia.Controls.Control>()
            .Concat(root.GetLogicalDescendants().OfType<Avalonia.Controls.Control>()).Any(control =>
                control.IsEffectivelyVisible && control switch
                {
                    Controls.PpDialogHost host => host.IsOpen,
                    Controls.PpLongRunningTaskDialog dialog => dialog.IsOpen,
                    Controls.PpTemplateParameterDialog dialog => dialog.IsOpen,
                    Avalonia.Controls.Primitives.Popup popup => popup.IsOpen,
                    Avalonia.Controls.ContextMenu menu => menu.IsOpen,
                    _ => control.ContextMenu?.IsOpen == true
                });

    internal static bool TryExecute(
        KeyEventArgs args,
        Avalonia.Controls.Control page,
        Func<EditorShortcut, System.Windows.Input.ICommand?> command,
        EditorShortcutPolicy? policy = null)
    {
        if (args.Handled || IsTextOrLocalInput(args.Source)) return false;
        if (!page.IsEffectivelyVisible || args.Source is not Avalonia.Visual source) return false;
        var pageRoot = Avalonia.Controls.TopLevel.GetTopLevel(page);
        // The source must be the page itself, the page's top level, or a visual descendant of the
        // page. Keys from sibling pages are ignored.
        if (!ReferenceEquals(source, page) && !ReferenceEquals(source, pageRoot) &&
            !source.GetVisualAncestors().Contains(page)) return false;

        var action = (policy ?? EditorShortcutPolicy.Current).Match(args.Key, args.KeyModifiers);
        if (action == EditorShortcut.None) return false;

        // Falls back to the page itself when it is not attached to a top level.
        var hostRoot = Avalonia.Controls.TopLevel.GetTopLevel(page) ?? page;
        if (HasBlockingOverlay(hostRoot)) return false;

        var executable = command(action);
        if (executable is null) return false;
        // The event is marked handled before CanExecute is checked, so a disabled command still
        // consumes the key.
        args.Handled = true;
        // Diagnostics are written only when the variable is exactly "1".
        if (Environment.GetEnvironmentVariable("BRINELOR_EDITOR_SHORTCUTS_ONLY") == "1")
            GpuRuntimeDiagnostics.Report(
                $"EDITOR_SHORTCUT_COMMAND|action={action}|enabled={executable?.CanExecute(null) == true}");
        if (executable!.CanExecute(null))
        {
            // Async commands are started without blocking the key handler.
            if (executable is IAsyncRelayCommand asyncCommand) _ = ObserveExecutionAsync(asyncCommand);
            else executable.Execute(null);
        }
        return true;
    }

    /// <summary>
    /// Awaiting the command lets a cancelled run end quietly. Any other exception still propagates
    /// out of this task.
    /// </summary>
    private static async System.Threading.Tasks.Task ObserveExecutionAsync(IAsyncRelayCommand command)
    {
        try { await command.ExecuteAsync(null); }
        catch (OperationCanceledException) { }
    }
}
