/*
 * Connects a cookie-cutter canvas to the emboss-tool 2D editing methods of a CAD editor view
 * model, and routes keys for that canvas. Attach subscribes one handler to each canvas event, and
 * each handler forwards the event data to the matching editor method. It returns a handle whose
 * disposal removes all the handlers. The editor is fetched through the delegate on every event, so
 * a replaced editor is picked up without re-attaching, and a null editor makes the event do
 * nothing. TryDispatchKey applies the same text-input and overlay checks as the shortcut router
 * before the canvas sees the key.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Services;

internal static class EmbossTool2DCanvasBridge
{
    /// <summary>
    /// The action is cleared after the first Dispose, so a second Dispose does nothing.
    /// </summary>
    private sealed class Subscription : IDisposable
    {
        private Action? _dispose;
        public Subscription(Action dispose) => _dispose = dispose;
        public void Dispose()
        {
            _dispose?.Invoke();
            _dispose = null;
        }
    }

    /// <summary>
    /// Each handler is held in a local so that the same delegate instance can be unsubscribed
    /// later; a fresh lambda at removal time would not match and would leave the handler attached.
    /// </summary>
    internal static IDisposable Attach(PpCookieCutterCanvas canvas,
        Func<CadEditorViewModel?> editor)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(editor);
        EventHandler<CookieCutterCanvasPointEventArgs> point = (_, e) => editor()?.EmbossTool2DAddPoint(e.Point);
        EventHandler<CookieCutterCanvasFinishEventArgs> finish = (_, _) => editor()?.EmbossTool2DFinishStroke();
        EventHandler<CookieCutterCanvasSelectEventArgs> select = (_, e) => editor()?.EmbossTool2DSelect(e.TargetId, e.PathIndex, e.NodeIndex);
        EventHandler<CookieCutterCanvasDragEventArgs> started = (_, e) => editor()?.EmbossTool2DDragStarted(e);
        EventHandler<CookieCutterCanvasDragEventArgs> moved = (_, e) => editor()?.EmbossTool2DDragMoved(e);
        EventHandler<CookieCutterCanvasDragEventArgs> ended = (_, e) => editor()?.EmbossTool2DDragEnded(e);
        EventHandler<CookieCutterCanvasInsertNodeEventArgs> insert = (_, e) => editor()?.EmbossTool2DInsertNode(e.TargetId, e.PathIndex, e.SegmentIndex, e.Point);
        // The click point is ignored; an empty click only clears the selection.
        EventHandler<CookieCutterCanvasPointEventArgs> empty = (_, _) => editor()?.EmbossTool2DClearSelection();
        EventHandler<CookieCutterCanvasCommandEventArgs> command = (_, e) => editor()?.EmbossTool2DCommand(e.Command);
        EventHandler escape = (_, _) => editor()?.EmbossTool2DEscape();
        canvas.PointAdded += point;
        canvas.StrokeFinishRequested += finish;
        canvas.SelectRequested += select;
        canvas.DragStarted += started;
        canvas.DragMoved += moved;
        canvas.DragEnded += ended;
        canvas.InsertNodeRequested += insert;
        canvas.EmptyClicked += empty;
        canvas.CommandRequested += command;
        canvas.EscapeRequested += escape;
        // Unsubscribes exactly the ten handlers added above, from the same canvas.
        return new Subscription(() =>
        {
            canvas.PointAdded -= point;
            canvas.StrokeFinishRequested -= finish;
            canvas.SelectRequested -= select;
            canvas.DragStarted -= started;
            canvas.DragMoved -= moved;
            canvas.DragEnded -= ended;
            canvas.InsertNodeRequested -= insert;
            canvas.EmptyClicked -= empty;
            canvas.CommandRequested -= command;
            canvas.EscapeRequested -= escape;
        });
    }

    // The canvas gets the key first; an editor shortcut the canvas blocks is
    // swallowed and reported to the caller. Returns whether the key was handled.
    internal static bool TryDispatchKey(KeyEventArgs args, Control page, PpCookieCutterCanvas canvas,
        bool active, Action? blocked = null)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(canvas);
        // Returns false without marking the event when the tool is inactive, the event is already
        // handled, or focus is in text or local input, so other handlers can still take the key.
        if (args.Handled || !active || EditorShortcutRouter.IsTextOrLocalInput(args.Source))
            return false;
        // Like the router, falls back to the page when it has no top level.
        var root = TopLevel.GetTopLevel(page) ?? page;
        if (EditorShortcutRouter.HasBlockingOverlay(root))
            return false;
        if (canvas.HandleKey(args.Key, args.KeyModifiers))
        {
            args.Handled = true;
            return true;
        }
        // The key is matched with the canvas's own shortcut policy rather than the process-wide
        // one. Keys that map to None or to a shortcut that
        // HandStamp2DCanvasBridge.IsBlockedEditorShortcut does not accept return false and stay
        // unhandled.
        if (!HandStamp2DCanvasBridge.IsBlockedEditorShortcut(canvas.ShortcutPolicy.Match(args.Key, args.KeyModifiers)))
            return false;
        args.Handled = true;
        blocked?.Invoke();
        return true;
    }
}
