/*
 * Connects the generic 2D canvas to the NapkinRing editor view model and routes its keyboard
 * input. Attach subscribes ten handlers, each resolving the current editor at event time, and
 * returns a token that removes those same handlers. TryDispatchKey gives the canvas first claim on
 * a key, then swallows shortcuts that the shared policy blocks.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Wires the generic 2D editor surface events to the NapkinRing MVVM methods
/// and the editor shortcut policy.
/// </summary>
internal static class NapkinRing2DCanvasBridge
{
    /// <summary>Returns a token that unsubscribes on dispose.</summary>
    internal static IDisposable Attach(PpCookieCutterCanvas canvas, Func<CadEditorViewModel?> editor)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(editor);

        // The editor function is called on every event rather than once. A swapped editor is
        // picked up, and a null editor makes the event a no-op.
        EventHandler<CookieCutterCanvasPointEventArgs> point = (_, e) => editor()?.NapkinRing2DAddPoint(e.Point);
        EventHandler<CookieCutterCanvasFinishEventArgs> finish = (_, _) => editor()?.NapkinRing2DFinishStroke();
        EventHandler<CookieCutterCanvasSelectEventArgs> select =
            (_, e) => editor()?.NapkinRing2DSelect(e.TargetId, e.PathIndex, e.NodeIndex);
        EventHandler<CookieCutterCanvasDragEventArgs> started = (_, e) => editor()?.NapkinRing2DDragStarted(e);
        EventHandler<CookieCutterCanvasDragEventArgs> moved = (_, e) => editor()?.NapkinRing2DDragMoved(e);
        EventHandler<CookieCutterCanvasDragEventArgs> ended = (_, e) => editor()?.NapkinRing2DDragEnded(e);
        EventHandler<CookieCutterCanvasInsertNodeEventArgs> insert =
            (_, e) => editor()?.NapkinRing2DInsertNode(e.TargetId, e.PathIndex, e.SegmentIndex, e.Point);
        // Empty clicks carry point arguments, but the point is ignored and only the selection is
        // cleared.
        EventHandler<CookieCutterCanvasPointEventArgs> empty = (_, _) => editor()?.NapkinRing2DClearSelection();
        EventHandler<CookieCutterCanvasCommandEventArgs> command = (_, e) => editor()?.NapkinRing2DCommand(e.Command);
        EventHandler escape = (_, _) => editor()?.NapkinRing2DEscape();

        // The delegates are kept in locals because unsubscribing needs these exact instances; a
        // new lambda would remove nothing.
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

    /// <summary>
    /// Shared two-phase key dispatch: canvas keys first, then the
    /// policy for the blocked editor actions. Returns true when handled.
    /// </summary>
    internal static bool TryDispatchKey(KeyEventArgs args, Control page, PpCookieCutterCanvas canvas, bool active,
        Action? blocked = null)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(canvas);
        // The method returns false without marking the key handled when it is already handled, the
        // page is inactive, or the source is text or local input. This lets those controls keep
        // their keys.
        if (args.Handled || !active || EditorShortcutRouter.IsTextOrLocalInput(args.Source)) return false;
        // The overlay check runs on the top level, falling back to the page when it is not yet
        // attached to one.
        var top = TopLevel.GetTopLevel(page) ?? page;
        if (EditorShortcutRouter.HasBlockingOverlay(top)) return false;
        if (canvas.HandleKey(args.Key, args.KeyModifiers))
        {
            args.Handled = true;
            return true;
        }
        // Only the blocked editor actions listed by the hand-stamp bridge are swallowed here, and
        // the optional callback is notified. Any other match returns false so later handlers can
        // act.
        if (!HandStamp2DCanvasBridge.IsBlockedEditorShortcut(canvas.ShortcutPolicy.Match(args.Key, args.KeyModifiers)))
            return false;
        args.Handled = true;
        blocked?.Invoke();
        return true;
    }

    /// <summary>
    /// Dispose clears the action after running it, so a second Dispose call does nothing.
    /// </summary>
    private sealed class Subscription(Action dispose) : IDisposable
    {
        public void Dispose()
        {
            dispose?.Invoke();
            dispose = null!;
        }
    }
}
