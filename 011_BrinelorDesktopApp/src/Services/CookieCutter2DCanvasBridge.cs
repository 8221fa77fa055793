/*
 * Connects a cookie-cutter drawing canvas to the CAD editor view model. Attach forwards each
 * canvas event to the matching editor method and returns a handle whose disposal removes all ten
 * handlers again. TryDispatchKey lets the canvas consume keyboard shortcuts when the page allows
 * it. The editor is fetched through the delegate on every event, so events reach whichever editor
 * is current at that moment and are dropped while it is null.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Services;

internal static class CookieCutter2DCanvasBridge
{
    internal static IDisposable Attach(
        PpCookieCutterCanvas canvas,
        Func<CadEditorViewModel?> editor)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(editor);
        // Handlers are kept in locals so the same delegate instances can be removed later; lambdas
        // written again inside the dispose action would not match and would stay attached.
        EventHandler<CookieCutterCanvasPointEventArgs> point =
            (_, e) => editor()?.CookieCutter2DAddPoint(e.Point);
        EventHandler<CookieCutterCanvasFinishEventArgs> finish =
            (_, _) => editor()?.CookieCutter2DFinishStroke();
        EventHandler<CookieCutterCanvasSelectEventArgs> select =
            (_, e) => editor()?.CookieCutter2DSelect(e.TargetId, e.PathIndex, e.NodeIndex);
        EventHandler<CookieCutterCanvasDragEventArgs> started =
            (_, e) => editor()?.CookieCutter2DDragStarted(e);
        EventHandler<CookieCutterCanvasDragEventArgs> moved =
            (_, e) => editor()?.CookieCutter2DDragMoved(e);
        EventHandler<CookieCutterCanvasDragEventArgs> ended =
            (_, e) => editor()?.CookieCutter2DDragEnded(e);
        EventHandler<CookieCutterCanvasInsertNodeEventArgs> insert =
            (_, e) => editor()?.CookieCutter2DInsertNode(
                e.TargetId, e.PathIndex, e.SegmentIndex, e.Point);
        EventHandler<CookieCutterCanvasPointEventArgs> empty =
            (_, _) => editor()?.CookieCutter2DClearSelection();
        EventHandler<CookieCutterCanvasCommandEventArgs> command =
            (_, e) => editor()?.CookieCutter2DCommand(e.Command);
        EventHandler escape = (_, _) => editor()?.CookieCutter2DEscape();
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

    internal static bool TryDispatchKey(
        KeyEventArgs args,
        Control page,
        PpCookieCutterCanvas canvas,
        bool active)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Keys already handled, an inactive canvas, and keys coming from text or local input
        // fields are left for normal processing.
        if (args.Handled || !active || EditorShortcutRouter.IsTextOrLocalInput(args.Source))
        {
            return false;
        }
        // Overlays are searched for from the top-level window, falling back to the page itself
        // when it is not inside one.
        var top = TopLevel.GetTopLevel(page) as Control ?? page;
        if (EditorShortcutRouter.HasBlockingOverlay(top) || !canvas.HandleKey(
                args.Key,
                args.KeyModifiers))
        {
            return false;
        }
        // Marked handled only when the canvas reports it used the key, so other routes still see
        // keys the canvas ignores.
        args.Handled = true;
        return true;
    }

    private sealed class Subscription : IDisposable
    {
        private Action? _dispose;

        public Subscription(Action dispose)
        {
            _dispose = dispose;
        }

        /// <summary>
        /// Clearing the action makes a second Dispose do nothing, so the handlers are removed at
        /// most once.
        /// </summary>
        public void Dispose()
        {
            _dispose?.Invoke();
            _dispose = null;
        }
    }
}
