/*
 * Shows a paged list of past tasks for one library design and lets the user reopen any of them.
 * OpenAsync resets the paging state, records the account scope and bumps a generation counter,
 * then calls ReadAsync. ReadAsync fetches a page and turns each task into a row whose command runs
 * OpenTaskAsync. The shared cursor, busy flag, owner and generation let it drop overlapping loads,
 * stale responses and data from a switched account.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiServer.Contracts;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>AI.CAD 历史的一行。用 Prompt 而非描述:任务没有标题概念,历史里区分长什么样的只有提示词本身。</summary>
public sealed record AiCadHistoryRow(string Prompt, string Time, string AutomationId, IRelayCommand OpenCommand);

/// <summary>AI.CAD 历史面板:最近做过的任务,打开即进入可迭代态。</summary>
public sealed partial class AiCadHistoryViewModel : ObservableObject
{
    private readonly IAiCadLibraryService service;
    private readonly AiCadText text;
    private TorviNia.AiServer.Contracts.CadDesignLibraryItem? _item;
    /// <summary>
    /// Paging cursor: the TaskId of the last row loaded, passed to the service for the next page;
    /// null asks for the first page.
    /// </summary>
    private Guid? _before;
    private bool _busy;
    private string _owner;
    /// <summary>
    /// Incremented on every open, so a read that returns after a newer open sees a different value
    /// and discards its result.
    /// </summary>
    private int _generation;

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty]
    private string _status;

    [ObservableProperty]
    private bool _hasMore;

    public AiCadHistoryViewModel(IAiCadLibraryService service, AiCadText text)
    {
        this.service = service;
        this.text = text;
        _owner = string.Empty;
        _status = string.Empty;
    }

    /// <summary>成功打开要在会话状态里承接页签:事实来自服务而非面板内部状态。</summary>
    public event EventHandler<string>? DesignOpenRequested;

    public ObservableCollection<AiCadHistoryRow> Items { get; } = new();

    /// <summary>
    /// True only once a read has finished and set a status, so the empty hint does not show before
    /// the first page arrives.
    /// </summary>
    public bool IsEmpty => !_busy && Items.Count == 0 && Status.Length > 0;

    /// <summary>打开时记下当前账号作用域,之后回来的数据都按它核对。</summary>
    public async Task OpenAsync(CadDesignLibraryItem item)
    {
        _item = item;
        _before = null;
        _owner = service.AccountScope;
        _generation++;
        _busy = false;
        Items.Clear();
        HasMore = false;
        IsOpen = true;
        await ReadAsync(head: true);
    }

    /// <summary>head=true 代表重开清空,不靠调用方记得先清空。</summary>
    public async Task ReadAsync(bool head)
    {
        var item = _item;
        var generation = _generation;
        if (item is null || _busy || _owner != service.AccountScope)
        {
            return; // 上一次没回来就不再发;账号已切换时旧身份的数据作废
        }

        _busy = true;
        try
        {
            var tasks = await service.HistoryAsync(item.Id, head ? null : _before, CancellationToken.None);
            if (_owner != service.AccountScope || generation != _generation)
            {
                return;
            }

            if (head)
            {
                // Clearing after the await keeps the old rows visible until the new page is ready.
                Items.Clear();
            }

            foreach (var task in tasks)
            {
                var captured = task;
                Items.Add(new AiCadHistoryRow(
                    task.Prompt.Length > 0 ? task.Prompt : text.T("Library.ContentExpired"),
                    text.When(task.CreatedAt),
                    $"AiCad.History.Task.{task.TaskId:N}",
                    new AsyncRelayCommand(() => OpenTaskAsync(item, captured))));
            }

            // An empty page leaves the cursor unchanged, so loading more repeats the same request.
            _before = tasks.LastOrDefault()?.TaskId ?? _before;
            // A full page is taken to mean more may exist: 20 rows set HasMore and 7 clear it.
            // When the total is an exact multiple of 20, this costs one extra fetch that returns
            // nothing.
            HasMore = tasks.Length == 20;
            Status = text.T(HasMore ? "Library.LoadMoreHint" : Items.Count == 0 ? "Library.NoHistory" : "Library.AllHistory");
        }
        catch (Exception error) when (error is IOException or HttpRequestException or InvalidOperationException or OperationCanceledException)
        {
            if (generation == _generation)
            {
                Status = text.T("Library.ReadFailed");
            }
        }
        finally
        {
            // Only the current generation releases the flag, because after a reopen a stale read
            // must not clear the busy state of a newer read.
            if (generation == _generation)
            {
                _busy = false;
            }
            // IsEmpty is computed, so its change is raised by hand after every read, whether it
            // succeeded or failed.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    [RelayCommand]
    private Task LoadMoreAsync() => ReadAsync(head: false);

    /// <summary>打开历史任务:交给服务装回该任务的设计。</summary>
    private async Task OpenTaskAsync(TorviNia.AiServer.Contracts.CadDesignLibraryItem item, CadUnifiedTaskSummary task)
    {
        try
        {
            // Builds a library item that keeps the design Id but points at this task's session and
            // task, for the service to load.
            var selected = new TorviNia.AiServer.Contracts.CadDesignLibraryItem(item.Id, null, task.SessionId, task.TaskId, null,
                task.Prompt, task.State, task.UpdatedAt, null, null, false, false, null, false);
            var opened = await service.OpenTaskAsync(selected, CancellationToken.None);
            // Drops the result if the account changed while the open was pending.
            if (_owner != service.AccountScope)
            {
                return;
            }

            IsOpen = false;
            DesignOpenRequested?.Invoke(this, opened);
        }
        catch (Exception error) when (error is IOException or HttpRequestException or InvalidOperationException or OperationCanceledException)
        {
            Status = text.T("Library.TaskFailed");
        }
    }

    [RelayCommand]
    private void Close() => IsOpen = false;
}
