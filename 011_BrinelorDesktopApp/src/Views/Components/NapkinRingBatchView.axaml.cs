/*
 * Connects the batch card to a NapkinRingBatchViewModel by following its FocusRequested event and
 * dropping that subscription on DataContext change or detachment. When requested, it focuses the
 * row text field tagged with the given Rid once layout is done, and the dialog's confirm event
 * runs ConfirmCommand if allowed.
 */
using System.Linq;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Brinelor.Desktop.App.Views.Components;

/// <summary>
/// 多规格卡（4 个 NapkinRing 槽）内容：BatchDialog 标题以下的
/// NOTICE + 4×(选规格 | 规格名称 | 单体尺寸 | 升降/插入/删除) + 页脚
/// 副本数/OK/取消。独立 UserControl；状态由 NapkinRingBatchViewModel
/// 持有。
/// </summary>
public partial class NapkinRingBatchView : UserControl
{
    private ViewModels.NapkinRingBatchViewModel? _viewModel;

    public NapkinRingBatchView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        // Unsubscribe from the previous view model first so it stops calling FocusRow here and
        // repeated changes never double-subscribe.
        if (_viewModel is not null)
            _viewModel.FocusRequested -= FocusRow;
        // Any other DataContext type yields null, leaving no subscription.
        _viewModel = DataContext as ViewModels.NapkinRingBatchViewModel;
        if (_viewModel is not null)
            _viewModel.FocusRequested += FocusRow;
        base.OnDataContextChanged(e);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // 控件脱离可视树后仍订阅 FocusRequested → ViewModel 继续引用本视图。
        // OnDataContextChanged 只管跟随 DataContext 变更，不管控件
        // attach/detach 生命周期。
        if (_viewModel is not null)
            _viewModel.FocusRequested -= FocusRow;
        _viewModel = null;
        base.OnDetachedFromVisualTree(e);
    }

    private void BatchDialog_OnConfirmed(object? sender, RoutedEventArgs args)
    {
        // Does nothing when DataContext is another type, the command is null, or CanExecute
        // returns false.
        if (DataContext is ViewModels.NapkinRingBatchViewModel vm
            && vm.ConfirmCommand is { } cmd
            && cmd.CanExecute(null))
            cmd.Execute(null);
    }

    /// <summary>
    /// 按 Rid（写在 Tag 上）找到对应行的规格名称框，滚动到可见后让其
    /// 获得输入焦点；在布局完成后（Loaded 优先级）执行。
    /// </summary>
    private void FocusRow(string rid)
    {
        // Loaded priority defers the search until newly added rows exist in the visual tree.
        Dispatcher.UIThread.Post(() =>
        {
            var field = RowsScroll.GetVisualDescendants()
                .OfType<Controls.PpTextField>()
                .FirstOrDefault(f => Equals(((Control)f).Tag, rid));
            // No matching row, for example one removed meanwhile, leaves focus unchanged.
            if (field is null) return;
            field.BringIntoView();
            field.FocusInput();
        }, DispatcherPriority.Loaded);
    }
}
