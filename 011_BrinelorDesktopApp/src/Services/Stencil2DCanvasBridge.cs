using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Attaches the Stencil 2D interactive canvas to the current editor VM dynamically,
/// so tab/project replacement cannot leave the route bound to a stale object.
/// </summary>
internal static class Stencil2DCanvasBridge
{
    /// <summary>
    /// Runs the detach action at most once; repeated Dispose calls do nothing.
    /// </summary>
    private sealed class Subscription : IDisposable
    {
        private Action? _dispose;

        public Subscription(Action dispose)
        {
            _dispose = dispose;
        }

        public void Dispose()
        {
            _dispose?.Invoke();
            _dispose = null;
        }
    }

    /// <summary>
    /// Routes the cookie cutter's generic canvas events to the supplied editor. The
    /// editor is resolved lazily so a project/tab replacement never leaves it stale.
    /// </summary>
    internal static IDisposable Attach(
        PpCookieCutterCanvas canvas,
        Func<ViewModels.CadEditorViewModel?> editor)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(editor);
        // Each handler calls the editor factory per event, so the editor current at that moment
        // receives it, and a null editor drops the event.
        EventHandler<ViewModels.CookieCutterCanvasPointEventArgs> addPoint =
            (_, e) => editor()?.Stencil2DAddPoint(e.Point);
        EventHandler<ViewModels.CookieCutterCanvasFinishEventArgs> finish =
            (_, _) => editor()?.Stencil2DFinishStroke();
        EventHandler<ViewModels.CookieCutterCanvasSelectEventArgs> select = (_, e) =>
        {
            var vm = editor();
            if (vm is not null)
            {
                vm.Stencil2DSelect(e.TargetId, e.PathIndex, e.NodeIndex);
            }
        };
        EventHandler<ViewModels.CookieCutterCanvasDragEventArgs> dragStarted =
            (_, e) => editor()?.Stencil2DDragStarted(e);
        EventHandler<ViewModels.CookieCutterCanvasDragEventArgs> dragMoved =
            (_, e) => editor()?.Stencil2DDragMoved(e);
        EventHandler<ViewModels.CookieCutterCanvasDragEventArgs> dragEnded =
            (_, e) => editor()?.Stencil2DDragEnded(e);
        EventHandler<ViewModels.CookieCutterCanvasInsertNodeEventArgs> insertNode =
            (_, e) => editor()?.Stencil2DInsertNode(e.TargetId, e.PathIndex, e.SegmentIndex, e.Point);
        EventHandler<ViewModels.CookieCutterCanvasPointEventArgs> emptyClicked =
            (_, _) => editor()?.Stencil2DClearSelection();
        EventHandler<ViewModels.CookieCutterCanvasCommandEventArgs> command =
            (_, e) => editor()?.Stencil2DCommand(e.Command);
        EventHandler escape = (_, _) => editor()?.Stencil2DEscape();
        canvas.PointAdded += addPoint;
        canvas.StrokeFinishRequested += finish;
        canvas.SelectRequested += select;
        canvas.DragStarted += dragStarted;
        canvas.DragMoved += dragMoved;
        canvas.DragEnded += dragEnded;
        canvas.InsertNodeRequested += insertNode;
        canvas.EmptyClicked += emptyClicked;
        canvas.CommandRequested += command;
        canvas.EscapeRequested += escape;
        // The same delegate instances are kept so unsubscription removes exactly what was added;
        // disposing detaches all ten handlers.
        return new Subscription(() =>
        {
            canvas.PointAdded -= addPoint;
            canvas.StrokeFinishRequested -= finish;
            canvas.SelectRequested -= select;
            canvas.DragStarted -= dragStarted;
            canvas.DragMoved -= dragMoved;
            canvas.DragEnded -= dragEnded;
            canvas.InsertNodeRequested -= insertNode;
            canvas.EmptyClicked -= emptyClicked;
            canvas.CommandRequested -= command;
            canvas.EscapeRequested -= escape;
        });
    }

    /// <summary>
    /// Dispatches a keydown to the canvas's own key handling while the page is active,
    /// no text or local input owns the key and no blocking overlay is open. A matched
    /// editor shortcut that is blocked on this canvas is marked handled and reported
    /// through <paramref name="blocked"/>.
    /// </summary>
    internal static bool TryDispatchKey(
        KeyEventArgs args,
        Control page,
        PpCookieCutterCanvas canvas,
        bool active,
        Action? blocked = null)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(canvas);
        // Already handled keys, an inactive page and keys from text or local input are left for
        // others.
        if (args.Handled || !active ||
            EditorShortcutRouter.IsTextOrLocalInput(args.Source))
        {
            return false;
        }

        // Falls back to the page itself when it is not yet in a visual tree.
        var topLevel = TopLevel.GetTopLevel(page) ?? page;
        if (EditorShortcutRouter.HasBlockingOverlay(topLevel))
        {
            return false;
        }

        // Keys the canvas handles itself.
        if (canvas.HandleKey(args.Key, args.KeyModifiers))
        {
            args.Handled = true;
            return true;
        }

        // A blocked editor shortcut is swallowed and reported; anything else passes
        // to the editor's default key handling.
        if (!HandStamp2DCanvasBridge.IsBlockedEditorShortcut(
                canvas.ShortcutPolicy.Match(args.Key, args.KeyModifiers)))
        {
            return false;
        }

        args.Handled = true;
        blocked?.Invoke();
        return true;
    }
}
