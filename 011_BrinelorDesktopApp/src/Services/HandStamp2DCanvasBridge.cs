/*
 * Connects a cookie-cutter canvas to the hand-stamp 2D editing commands of the current editor view
 * model, and routes keys so hand-stamp editing does not leak into global editor actions. Attach
 * subscribes ten canvas events at once and returns one handle that removes exactly those
 * subscriptions. TryDispatchKey runs a chain of checks: first whether the key should be ignored,
 * then whether the canvas can handle it, and finally whether it matches a global shortcut that
 * must be swallowed. IsBlockedEditorShortcut defines that swallowed set.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Services;

internal static class HandStamp2DCanvasBridge
{
    internal static IDisposable Attach(PpCookieCutterCanvas canvas,
        Func<CadEditorViewModel?> editor)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(editor);

        // Each handler calls editor() only when its event fires and does not capture a view model,
        // so the bridge follows editor replacement, and an event that arrives while editor()
        // returns null does nothing.
        EventHandler<CookieCutterCanvasPointEventArgs> point = (_, e) =>
            editor()?.HandStamp2DAddPoint(e.Point);
        EventHandler<CookieCutterCanvasFinishEventArgs> finish = (_, _) =>
            editor()?.HandStamp2DFinishStroke();
        EventHandler<CookieCutterCanvasSelectEventArgs> select = (_, e) =>
            editor()?.HandStamp2DSelect(e.TargetId, e.PathIndex, e.NodeIndex);
        EventHandler<CookieCutterCanvasDragEventArgs> started = (_, e) =>
            editor()?.HandStamp2DDragStarted(e);
        EventHandler<CookieCutterCanvasDragEventArgs> moved = (_, e) =>
            editor()?.HandStamp2DDragMoved(e);
        EventHandler<CookieCutterCanvasDragEventArgs> ended = (_, e) =>
            editor()?.HandStamp2DDragEnded(e);
        EventHandler<CookieCutterCanvasInsertNodeEventArgs> insert = (_, e) =>
            editor()?.HandStamp2DInsertNode(e.TargetId, e.PathIndex, e.SegmentIndex, e.Point);
        EventHandler<CookieCutterCanvasPointEventArgs> empty = (_, _) =>
            editor()?.HandStamp2DClearSelection();
        EventHandler<CookieCutterCanvasCommandEventArgs> command = (_, e) =>
            editor()?.HandStamp2DCommand(e.Command);
        EventHandler escape = (_, _) => editor()?.HandStamp2DEscape();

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
        // Teardown removes the same delegate instances that were added above; writing new lambdas
        // here would not match them and would leave the canvas holding the old handlers.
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

    internal static bool TryDispatchKey(KeyEventArgs args, Control page,
        PpCookieCutterCanvas canvas, bool active, Action? blocked = null)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(canvas);
        // Keys already handled, keys on an inactive page, and keys coming from text or local input
        // are left alone, and the false result lets the caller keep routing them.
        if (args.Handled || !active || EditorShortcutRouter.IsTextOrLocalInput(args.Source))
        {
            return false;
        }

        // Overlay routers own their own keys and must not also fire tool actions.
        var top = TopLevel.GetTopLevel(page) ?? page;
        // When the page is not attached to a visual tree, GetTopLevel returns null, so the overlay
        // check falls back to the page itself.
        if (EditorShortcutRouter.HasBlockingOverlay(top))
        {
            return false;
        }

        // The canvas gets the first claim on a key; only keys it declines are matched against the
        // shortcut policy.
        if (canvas.HandleKey(args.Key, args.KeyModifiers))
        {
            args.Handled = true;
            return true;
        }

        // These global editor commands mutate hand-stamp geometry but are not
        // represented by the hand canvas. Consume them so 2D editing remains
        // reversible and cannot leak into side-effecting document/file commands.
        var shortcut = canvas.ShortcutPolicy.Match(args.Key, args.KeyModifiers);
        if (!IsBlockedEditorShortcut(shortcut))
        {
            return false;
        }

        // A blocked shortcut is marked handled even though no command runs, and the optional
        // callback tells the caller that a command was suppressed.
        args.Handled = true;
        blocked?.Invoke();
        return true;
    }

    internal static bool IsBlockedEditorShortcut(EditorShortcut shortcut) =>
        shortcut is EditorShortcut.Undo
            or EditorShortcut.Redo
            or EditorShortcut.InsertText
            or EditorShortcut.New
            or EditorShortcut.Open
            or EditorShortcut.Save;

    private sealed class Subscription : IDisposable
    {
        private Action? _dispose;
        public Subscription(Action dispose) => _dispose = dispose;
        /// <summary>
        /// The stored action is cleared after it runs, so disposing a second time does nothing and
        /// cannot unsubscribe twice.
        /// </summary>
        public void Dispose()
        {
            _dispose?.Invoke();
            _dispose = null;
        }
    }
}
