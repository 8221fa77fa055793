/*
 * Connects a bookmark 2D canvas to whichever editor view model is current, and decides whether a
 * key press should stop at that canvas. Attach subscribes ten local handlers to the canvas events,
 * and each one forwards its event arguments to the editor. It returns a disposable that removes
 * the same handlers. TryDispatchKey is independent of Attach: it filters the key and offers it to
 * the canvas, and it may also swallow shortcuts that the canvas policy reports as blocked.
 */
using Avalonia.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Services;

/// <summary>Rebuilt 2D editor gesture/key routing for bookmarks.</summary>
internal static class Bookmark2DCanvasBridge
{
    /// <summary>
    /// The editor delegate is called again on every event instead of once here, so events reach
    /// whichever editor is current at that moment. When the delegate returns null, the event is
    /// dropped.
    /// </summary>
    internal static IDisposable Attach(PpCookieCutterCanvas canvas, Func<CadEditorViewModel?> editor)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(editor);

        // The handlers are named local functions so that the same delegate instances can be passed
        // to the matching removals in the disposal action.
        void OnPoint(object? _, CookieCutterCanvasPointEventArgs e)
            => editor()?.Bookmark2DAddPoint(e.Point);
        void OnFinish(object? _, CookieCutterCanvasFinishEventArgs e)
            => editor()?.Bookmark2DFinishStroke();
        void OnSelect(object? _, CookieCutterCanvasSelectEventArgs e)
            => editor()?.Bookmark2DSelect(e.TargetId, e.PathIndex, e.NodeIndex);
        void OnStart(object? _, CookieCutterCanvasDragEventArgs e)
            => editor()?.Bookmark2DDragStarted(e);
        void OnMove(object? _, CookieCutterCanvasDragEventArgs e)
            => editor()?.Bookmark2DDragMoved(e);
        void OnEnd(object? _, CookieCutterCanvasDragEventArgs e)
            => editor()?.Bookmark2DDragEnded(e);
        void OnInsert(object? _, CookieCutterCanvasInsertNodeEventArgs e)
            => editor()?.Bookmark2DInsertNode(e.TargetId, e.PathIndex, e.SegmentIndex, e.Point);
        void OnEmpty(object? _, CookieCutterCanvasPointEventArgs e)
            => editor()?.Bookmark2DClearSelection();
        void OnCommand(object? _, CookieCutterCanvasCommandEventArgs e)
            => editor()?.Bookmark2DCommand(e.Command);
        void OnEscape(object? _, EventArgs e)
            => editor()?.Bookmark2DEscape();

        canvas.PointAdded += OnPoint;
        canvas.StrokeFinishRequested += OnFinish;
        canvas.SelectRequested += OnSelect;
        canvas.DragStarted += OnStart;
        canvas.DragMoved += OnMove;
        canvas.DragEnded += OnEnd;
        canvas.InsertNodeRequested += OnInsert;
        canvas.EmptyClicked += OnEmpty;
        canvas.CommandRequested += OnCommand;
        canvas.EscapeRequested += OnEscape;
        // Disposing the returned object removes all ten handlers. After that, further canvas
        // events no longer reach the editor.
        return new Subscription(() =>
        {
            canvas.PointAdded -= OnPoint;
            canvas.StrokeFinishRequested -= OnFinish;
            canvas.SelectRequested -= OnSelect;
            canvas.DragStarted -= OnStart;
            canvas.DragMoved -= OnMove;
            canvas.DragEnded -= OnEnd;
            canvas.InsertNodeRequested -= OnInsert;
            canvas.EmptyClicked -= OnEmpty;
            canvas.CommandRequested -= OnCommand;
            canvas.EscapeRequested -= OnEscape;
        });
    }

    /// <returns><see langword="true"/> when the canvas consumed the key.</returns>
    internal static bool TryDispatchKey(
        KeyEventArgs args,
        global::Avalonia.Controls.Control page,
        PpCookieCutterCanvas canvas,
        bool active,
        Action? blocked = null)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(canvas);
        // Keys that are already handled, arrive while the canvas is inactive, or come from text or
        // local input are left for other handlers.
        if (args.Handled || !active || EditorShortcutRouter.IsTextOrLocalInput(args.Source))
        {
            return false;
        }

        // Falls back to the page itself when no top level is found for it.
        var top = global::Avalonia.Controls.TopLevel.GetTopLevel(page) ?? page;
        if (EditorShortcutRouter.HasBlockingOverlay(top))
        {
            return false;
        }

        // The canvas gets the first chance at the key and modifiers. A key it consumes is marked
        // handled.
        if (canvas.HandleKey(args.Key, args.KeyModifiers))
        {
            args.Handled = true;
            return true;
        }

        // A key the canvas ignored is still swallowed when the policy match counts as a blocked
        // editor shortcut. In that case the optional callback runs after Handled is set.
        if (!HandStamp2DCanvasBridge.IsBlockedEditorShortcut(canvas.ShortcutPolicy.Match(args.Key, args.KeyModifiers)))
        {
            return false;
        }

        args.Handled = true;
        blocked?.Invoke();
        return true;
    }

    private sealed class Subscription : IDisposable
    {
        private Action? _dispose;
        public Subscription(Action dispose) => _dispose = dispose;
        public void Dispose()
        {
            // Clearing the action makes a second Dispose do nothing, so handlers are never removed
            // twice.
            _dispose?.Invoke();
            _dispose = null;
        }
    }
}
