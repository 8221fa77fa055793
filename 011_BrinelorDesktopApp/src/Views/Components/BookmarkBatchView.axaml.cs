/*
 * Hosts the batch bookmark dialog: it follows the BookmarkBatchViewModel in DataContext, runs its
 * ConfirmCommand on confirm, and handles its FocusRequested event by focusing the row field whose
 * Tag matches the requested id.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

/// <summary>
/// 批量增删改 dialog:数据(绑定 BookmarkBatchViewModel)+ UI(本文件);axaml 仅声明布局。
/// Confirmed 事件转交 VM.ConfirmCommand 执行。
/// </summary>
public partial class BookmarkBatchView : UserControl
{
    private BookmarkBatchViewModel? _viewModel;

    public BookmarkBatchView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        // Unsubscribe from the previous view model first, or it would still focus rows here after
        // DataContext changes.
        if (_viewModel is not null)
            _viewModel.FocusRequested -= FocusRow;

        _viewModel = DataContext as BookmarkBatchViewModel;

        if (_viewModel is not null)
            _viewModel.FocusRequested += FocusRow;

        base.OnDataContextChanged(e);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        if (_viewModel is not null)
            _viewModel.FocusRequested -= FocusRow;

        // Clearing the field keeps a later DataContext change from unsubscribing a second time.
        _viewModel = null;

        base.OnDetachedFromVisualTree(e);
    }

    private void BatchDialog_OnConfirmed(object? sender, RoutedEventArgs args)
    {
        // Nothing happens unless the command exists and CanExecute(null) is true.
        if (DataContext is BookmarkBatchViewModel { ConfirmCommand: { } command } && command.CanExecute(null))
            command.Execute(null);
    }

    private void FocusRow(string rid)
    {
        // Loaded priority lets newly added rows lay out before the search.
        Dispatcher.UIThread.Post(() =>
        {
            var field = RowsScroll
                .GetVisualDescendants()
                .OfType<PpTextField>()
                .FirstOrDefault(f => Equals(f.Tag, rid));

            // An unknown id drops the request silently.
            if (field is null)
                return;

            field.BringIntoView();
            field.FocusInput();
        }, DispatcherPriority.Loaded);
    }
}
