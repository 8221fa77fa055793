/*
 * Passes object tree selection to the CAD editor after a dispatcher post, so a row change reaches
 * the editor only once the UI settles. Each request gets an increasing number and a snapshot of
 * the rows. When the posted work runs, it drops the request unless it is still the newest, the
 * editor is still current, the tree still shows those rows, and the editor still owns them. After
 * applying, it rebuilds the rows the editor reports as selected and calls the echo callback if the
 * tree differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views;

/// <summary>
/// Defers object tree row selection to the dispatcher and applies only the newest request
/// that still matches the current editor and tree selection, echoing the editor's rows back when they differ.
/// </summary>
internal sealed partial class CadObjectTreeSelectionRelay
{
    private readonly Func<CadEditorViewModel?> _currentEditor;
    private readonly Func<IReadOnlyList<CadObjectTreeItem>> _currentTreeSelection;
    private readonly Action<CadEditorViewModel, IReadOnlyList<CadObjectTreeItem>, CadObjectTreeItem?> _apply;
    private readonly Action<Action> _post;
    private readonly Action<CadEditorViewModel> _echo;
    /// <summary>
    /// Counter shared by Request and Apply: with requests 1 and 2 both queued, request 1 runs while
    /// this is 2 and returns, so only request 2 reaches the editor.
    /// </summary>
    private long _request;

    internal CadObjectTreeSelectionRelay(
        Func<CadEditorViewModel?> currentEditor,
        Func<IReadOnlyList<CadObjectTreeItem>> currentTreeSelection,
        Action<CadEditorViewModel, IReadOnlyList<CadObjectTreeItem>, CadObjectTreeItem?> apply,
        Action<CadEditorViewModel> echo,
        Action<Action>? post = null)
    {
        _currentEditor = currentEditor;
        _currentTreeSelection = currentTreeSelection;
        _apply = apply;
        _echo = echo;
        // By default the work runs on the UI thread at Send priority; a caller can pass another
        // poster, for example one that runs the action at once.
        _post = post ?? (action => Dispatcher.UIThread.Post(action, DispatcherPriority.Send));
    }

    internal void Request(
        CadEditorViewModel editor,
        IReadOnlyList<CadObjectTreeItem> selected,
        CadObjectTreeItem? primary)
    {
        var request = ++_request;
        // Copying the rows keeps the queued work unaffected if the caller's list changes before it
        // runs.
        var snapshot = selected.ToArray();
        _post(() => Apply(request, editor, snapshot, primary));
    }

    private void Apply(
        long request,
        CadEditorViewModel editor,
        IReadOnlyList<CadObjectTreeItem> selected,
        CadObjectTreeItem? primary)
    {
        if (request != _request || !ReferenceEquals(_currentEditor(), editor))
            return;

        if (!SameRows(_currentTreeSelection(), selected))
            return;

        // Rows no longer in the editor's tree items, for example after the tree is rebuilt, abort
        // the whole request.
        if (selected.Any(row => !editor.ObjectTreeItems.Contains(row)))
            return;

        _apply(editor, selected, primary);
        // The editor is checked again because the apply callback runs outside this class and may
        // change it.
        if (ReferenceEquals(_currentEditor(), editor)
            && !SameRows(_currentTreeSelection(), RowsFor(editor)))
            _echo(editor);
    }

    /// <summary>
    /// Checks in order: selected design items, then the active group's first matching row, then
    /// selected objects with the primary object's row placed last.
    /// </summary>
    internal static IReadOnlyList<CadObjectTreeItem> RowsFor(CadEditorViewModel editor)
    {
        if (editor.SelectedDesignItemIds.Count > 0)
        {
            return editor.ObjectTreeItems.Where(row => row.IsItem
                && row.ItemId is { } id
                && editor.SelectedDesignItemIds.Contains(id)).ToArray();
        }

        if (editor.ActiveGroup is { } activeGroup)
        {
            return editor.ObjectTreeItems.Where(row => row.IsGroup && row.GroupId == activeGroup.Id)
                .Take(1)
                .ToArray();
        }

        // The primary object is left out here so that it is added once, at the end of the list.
        var rows = editor.ObjectTreeItems
            .Where(row => row.ObjectId is { } id
                && editor.SelectedObjectIds.Contains(id)
                && id != editor.SelectedObject?.Id)
            .ToList();
        if (editor.SelectedObject is { } primary)
        {
            var primaryRow = editor.ObjectTreeItems.FirstOrDefault(row => row.ObjectId == primary.Id);
            if (primaryRow is not null)
                rows.Add(primaryRow);
        }

        return rows;
    }

    /// <summary>
    /// The same rows in any order: the tree's selection order need not match the editor's, where
    /// the primary row comes last.
    /// </summary>
    private static bool SameRows(IReadOnlyList<CadObjectTreeItem> first, IReadOnlyList<CadObjectTreeItem> second) =>
        first.Count == second.Count
        && new HashSet<CadObjectTreeItem>(first, ReferenceEqualityComparer.Instance).SetEquals(second);
}
