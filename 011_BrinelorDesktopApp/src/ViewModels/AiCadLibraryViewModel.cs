/*
 * Runs an in-app drawer that lists the account's CAD designs, with search, a toggle to removed
 * entries, paging, a per-entry action menu, rename, remove, unhide and cloud-delete confirmations,
 * and a storage summary. The service keeps the fetched entries and the paging cursor. Render
 * rebuilds the visible rows from that cache, and ReadAsync fetches from the server and then
 * renders. The network actions share one _busy flag, so a second request made while one is running
 * is dropped, not queued. Each async path saves the account scope before awaiting and throws away
 * its result if the scope changed in the meantime. Opening designs, history and versions is passed
 * to the host through events.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiServer.Contracts;
using Brinelor.Desktop.AiCad;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Inline drawer for account-scoped CAD designs.
/// </summary>
public sealed partial class AiCadLibraryViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound for the trimmed rename text checked by CanRename. A name of 80 characters is
    /// accepted and one of 81 is refused.
    /// </summary>
    public const int MaximumNameLength = 80;

    private readonly IAiCadLibraryService _service;
    private readonly IAiCadEditorTarget _editor;
    private readonly AiCadText _t;
    /// <summary>
    /// Account scope seen last. CheckAccount updates it, and async methods copy it before awaiting
    /// so they can tell whether the service has moved to another account since.
    /// </summary>
    private string _owner;
    /// <summary>
    /// Guard shared by ReadAsync, OpenEntryAsync, ShowMenuAsync, EditAsync and
    /// ConfirmDeleteCloudAsync. While it is set, any of them returns at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set after the first successful read for the current account. IsEmpty depends on it, so an
    /// empty list before loading is not shown as empty. It is also passed to the service read.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Entry whose menu was opened last. EditAsync acts on it, and ShowMenuAsync compares its Id to
    /// drop a menu result for an entry that is no longer selected.
    /// </summary>
    private AiCadLibraryEntry _selected;
    /// <summary>
    /// Relation captured when Delete cloud is chosen, so the confirmation still deletes that item
    /// even if another menu is opened later.
    /// </summary>
    private CadDesignLibraryItem _deleteTarget;

    public AiCadLibraryViewModel(IAiCadLibraryService service, IAiCadEditorTarget editor, AiCadText text)
    {
        _service = service; _editor = editor; _t = text; _owner = service.AccountScope;
    }

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title))] private bool _isHidden;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isMenuOpen;
    [ObservableProperty] private bool _isRenameOpen;
    [ObservableProperty] private bool _isRemoveOpen;
    [ObservableProperty] private bool _isDeleteCloudOpen;
    [ObservableProperty] private bool _isStorageOpen;
    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _menuTitle = string.Empty;
    [ObservableProperty] private string _menuNotice = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanRename)), NotifyPropertyChangedFor(nameof(RenameError))]
    private string _renameText = string.Empty;
    [ObservableProperty] private string _message = string.Empty;

    public ObservableCollection<AiCadLibraryRow> Items { get; } = [];
    public IReadOnlyList<AiCadActionItem> MenuItems { get; private set; } = [];
    public IReadOnlyList<string> StorageLines { get; private set; } = [];

    public event EventHandler<string>? DesignOpenRequested;
    public event EventHandler<CadDesignLibraryItem>? HistoryRequested;
    public event EventHandler<Guid>? VersionsRequested;

    public string Title => _t.T(IsHidden ? "Library.Removed" : "Library.Title");
    public bool HasMore => _service.Next is not null;
    public bool IsEmpty => _initialized && Items.Count == 0;
    public string HiddenToggleText => _t.T(IsHidden ? "Library.ReturnAll" : "Library.ShowRemoved");
    public string DeleteCloudBody => _t.T("Library.DeleteCloudBody");
    public bool CanRename
    {
        get
        {
            var trimmed = RenameText.Trim();
            // Length is measured on the trimmed text, but control characters are checked on the
            // raw text. "  Bracket  " passes, "   " fails because it trims to length 0, and
            // "Bracket\t" fails because of the tab.
            return trimmed.Length is > 0 and <= MaximumNameLength && !RenameText.Any(char.IsControl);
        }
    }

    /// <summary>
    /// Empty input shows no error even though CanRename is false.
    /// </summary>
    public string RenameError => !CanRename && RenameText.Length > 0
        ? _t.T("Library.NameInvalid")
        : string.Empty;

    partial void OnSearchChanged(string value)
    {
        // Re-filters the cached entries at once, then starts a server read without awaiting it. If
        // a read is already running, the _busy guard drops this one.
        Render();
        _ = ReadAsync(reset: true);
    }

    public async Task OpenAsync()
    {
        // Clears rows and sheets left over from a previous account before the drawer shows.
        CheckAccount();
        IsOpen = true;
        Render();
        await ReadAsync(reset: true);
    }

    public async Task ReadAsync(bool reset)
    {
        if (!CheckAccount() || _busy) return;
        _busy = true; IsLoading = true;
        var owner = _owner;
        try
        {
            // A blank or whitespace search is sent as null, meaning no filter.
            await _service.ReadAsync(reset, string.IsNullOrWhiteSpace(Search) ? null : Search, IsHidden, _initialized, CancellationToken.None);
            // If the account changed during the await, nothing is rendered. The finally block
            // still clears the busy and loading flags.
            if (owner != _service.AccountScope) return;
            _initialized = true;
            Render();
            Status = _t.T(HasMore ? "Library.LoadMoreHint" : "Library.AllLoaded");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException)
        {
            if (owner == _service.AccountScope) Status = _t.Error(ex, "Library.LoadFailed");
        }
        finally
        {
            _busy = false; IsLoading = false;
            // Notified after every attempt, including failed or discarded ones, so the load-more
            // and empty-state bindings re-read the service state.
            OnPropertyChanged(nameof(HasMore)); OnPropertyChanged(nameof(IsEmpty));
        }
    }

    [RelayCommand]
    private Task LoadMoreAsync() => HasMore ? ReadAsync(false) : Task.CompletedTask;

    [RelayCommand]
    private Task RefreshAsync() => ReadAsync(reset: true);

    [RelayCommand]
    private async Task ToggleHiddenAsync()
    {
        // HiddenToggleText is computed from IsHidden without a notify attribute, so it is raised
        // by hand here, and the storage sheet is closed.
        IsHidden = !IsHidden; IsStorageOpen = false; OnPropertyChanged(nameof(HiddenToggleText));
        Render(); await ReadAsync(reset: true);
    }

    private void Render()
    {
        // Rows are rebuilt from the service cache without a network call. Each row gets open and
        // menu commands bound to its own entry and a subtitle such as "status · when".
        Items.Clear();
        foreach (var entry in _service.Entries(string.IsNullOrWhiteSpace(Search) ? null : Search, IsHidden))
        {
            var row = new AiCadLibraryRow(entry, $"{_service.StatusText(entry)} · {_t.When(entry.UpdatedAt)}",
                new AsyncRelayCommand(() => OpenEntryAsync(entry)), new AsyncRelayCommand(() => ShowMenuAsync(entry)));
            Items.Add(row);
            // Not awaited, so rows appear before their thumbnails.
            LoadThumbnailAsync(row);
        }
        OnPropertyChanged(nameof(IsEmpty)); OnPropertyChanged(nameof(HasMore));
    }

    private async Task LoadThumbnailAsync(AiCadLibraryRow row)
    {
        try
        {
            var bytes = await _service.ThumbnailAsync(row.Entry, CancellationToken.None);
            // When no bytes come back, the row keeps no thumbnail.
            if (bytes is not null)
            {
                using var stream = new MemoryStream(bytes, writable: false);
                row.Thumbnail = new Bitmap(stream);
            }
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException or OperationCanceledException or ArgumentException) { }
    }

    public async Task OpenEntryAsync(AiCadLibraryEntry entry)
    {
        if (_busy) return;
        _busy = true; var owner = _owner;
        try
        {
            // Checks run in order: a local project opens directly, a remote file is restored and
            // then opened, and a remote task is turned into a plan for the host. Only a remote
            // project with none of these raises VersionsRequested, and that path leaves the drawer
            // open.
            if (entry.Local is { } local)
            {
                await _editor.OpenLocalProjectAsync(local.ProjectId);
                IsOpen = false;
                return;
            }
            if (entry.Remote is { ProjectId: { } project, FileId: { } file })
            {
                // The file is restored into a local project first, and the editor then opens the
                // id that the restore returns.
                var restored = await _service.RestoreFileAsync(project, file, entry.Remote.AcceptedFile, CancellationToken.None);
                if (owner != _service.AccountScope) return;
                await _editor.OpenLocalProjectAsync(restored.ProjectId);
                IsOpen = false;
                return;
            }
            if (entry.Remote is { SessionId: { } _, TaskId: { } _ } remote)
            {
                var plan = await _service.OpenTaskAsync(remote, CancellationToken.None);
                if (owner != _service.AccountScope) return;
                IsOpen = false;
                // The drawer closes before the event, so the host takes over the view.
                DesignOpenRequested?.Invoke(this, plan);
                return;
            }
            if (entry.Remote?.ProjectId is { } savedProject) VersionsRequested?.Invoke(this, savedProject);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException or InvalidDataException)
        {
            if (owner == _service.AccountScope) Message = _t.Error(ex, "Library.OpenFailed");
        }
        finally { _busy = false; }
    }

    public async Task ShowMenuAsync(AiCadLibraryEntry entry)
    {
        if (_busy) return;
        _busy = true; _selected = entry; MenuTitle = entry.Title;
        MenuNotice = _t.T("Library.StorageLoading"); MenuItems = [];
        OnPropertyChanged(nameof(MenuItems)); IsMenuOpen = true;
        // relation stays null when resolving fails, so the history, versions and cloud-delete
        // actions are left out.
        CadDesignLibraryItem? relation = null; var unavailable = false;
        var readFailed = false; var owner = _owner;
        try
        {
            var association = await _service.ResolveAsync(entry, CancellationToken.None);
            relation = association.Item; unavailable = association.State == "unavailable";
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException)
        { readFailed = true; }
        finally { _busy = false; }
        // The result is dropped if the account changed, another entry's menu was opened, or the
        // menu was closed during the await.
        if (owner != _service.AccountScope || _selected?.Id != entry.Id || !IsMenuOpen) return;

        var items = new List<AiCadActionItem>
        {
            new(_t.T("Library.Open"), "AiCad.Library.Menu.Open", new AsyncRelayCommand(async () =>
            {
                IsMenuOpen = false; await OpenEntryAsync(entry);
            })),
        };
        if (relation is { SessionId: { }, TaskId: { } } task)
            items.Add(new(_t.T("Library.History"), "AiCad.Library.Menu.History", new RelayCommand(() =>
            {
                IsMenuOpen = false; HistoryRequested?.Invoke(this, task);
            })));
        if (relation?.ProjectId is { } project)
            items.Add(new(_t.T("Library.Versions"), "AiCad.Library.Menu.Versions", new RelayCommand(() =>
            {
                IsMenuOpen = false; VersionsRequested?.Invoke(this, project);
            })));

        items.Add(new(_t.T("Library.Rename"), "AiCad.Library.Menu.Rename", new RelayCommand(() =>
        {
            RenameText = entry.Title;
            IsMenuOpen = false; IsRenameOpen = true;
        })));

        // The removed-items view offers Unhide, which calls EditAsync straight away with hidden
        // set to false and no confirmation.
        if (IsHidden)
        {
            items.Add(new(_t.T("Library.Unhide"), "AiCad.Library.Menu.Unhide",
                new AsyncRelayCommand(() => EditAsync(null, false))));
        }
        else
        {
            items.Add(new(_t.T("Library.Remove"), "AiCad.Library.Menu.Remove", new RelayCommand(() =>
            {
                IsMenuOpen = false;
                IsRemoveOpen = true;
            }), IsDanger: true, IsEnabled: relation?.Active != true && !readFailed));
        }

        if (relation is { ProjectId: { } deletableProject })
        {
            var target = relation;
            items.Add(new(_t.T("Library.DeleteCloud"), "AiCad.Library.Menu.DeleteCloud", new RelayCommand(() =>
            {
                _deleteTarget = target;
                IsMenuOpen = false;
                IsDeleteCloudOpen = true;
            }), IsDanger: true, IsEnabled: true));
        }

        MenuItems = items;
        // Notice priority is a resolve failure first, then the unavailable state, then the cloud
        // expiry shown as local time in a fixed yyyy-MM-dd HH:mm format, and otherwise no text.
        MenuNotice = readFailed
            ? _t.T("Library.HistoryFailed")
            : unavailable
                ? _t.T("Library.SavedUnavailable")
                : relation?.ExpiresAt is { } expires
                    ? _t.F("Library.CloudDeadline",
                        expires.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
                    : string.Empty;
        // MenuItems is a plain property, so the view learns of the new list only through this
        // notification.
        OnPropertyChanged(nameof(MenuItems));
    }

    [RelayCommand]
    private Task ConfirmRenameAsync() => CanRename ? EditAsync(RenameText.Trim(), null) : Task.CompletedTask;
    [RelayCommand]
    private Task ConfirmRemoveAsync() => EditAsync(null, true);

    /// <summary>
    /// A null title keeps the name and a null hidden keeps visibility. Rename passes a title,
    /// Remove passes true and Unhide passes false.
    /// </summary>
    private async Task EditAsync(string? title, bool? hidden)
    {
        var entry = _selected;
        if (entry is null || _busy) return;
        _busy = true;
        try
        {
            await _service.EditAsync(entry, title, hidden, CancellationToken.None);
            IsRenameOpen = false; IsRemoveOpen = false; IsMenuOpen = false;
            // Re-renders from the service cache without a server read, so the edit shows through
            // whatever the service updated locally.
            Render();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException)
        {
            // Registered message keys from the service are localized. Anything else falls back to
            // a generic text, with a specific one for a failed unhide.
            var text = ex is InvalidOperationException invalid && invalid.Message is { } message && AiCadText.IsRegistered(message)
                ? _t.Localize(message)
                : _t.T(hidden == false ? "Library.UnhideFailed" : "Library.EditFailed");
            Message = text;
        }
        finally { _busy = false; }
    }

    [RelayCommand]
    private async Task ConfirmDeleteCloudAsync()
    {
        var relation = _deleteTarget;
        if (relation is null || _busy) return;
        _busy = true;
        try
        {
            await _service.DeleteCloudAsync(relation, CancellationToken.None);
            IsDeleteCloudOpen = false; _deleteTarget = null;
            Message = _t.T("Library.CloudDeletedToast");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException)
        { Message = _t.Error(ex, "Library.EditFailed"); }
        finally { _busy = false; }
        // Runs after finally so _busy is already cleared, because ReadAsync would otherwise return
        // at once. The sheet is closed after a success, which leads to a fresh read.
        if (!IsDeleteCloudOpen) await ReadAsync(reset: true);
    }

    [RelayCommand]
    private async Task OpenStorageAsync()
    {
        // A single loading line is shown while the storage request runs.
        StorageLines = new[] { _t.T("Library.StorageLoading") };
        OnPropertyChanged(nameof(StorageLines)); IsStorageOpen = true;
        try
        {
            var storage = await _service.StorageAsync(CancellationToken.None);
            var lines = new List<string>();
            lines.Add(_t.F("Library.StorageUsed", AiCadText.Size(storage.UsedBytes),
                storage.LimitBytes is { } limit ? AiCadText.Size(limit) : _t.T("Library.Unlimited")));
            lines.Add(_t.F("Library.StoragePending", AiCadText.Size(storage.PendingBytes),
                AiCadText.Size(storage.ReclaimingBytes)));
            lines.Add(_t.F("Library.StorageHint", storage.RetentionDays, AiCadText.Size(storage.MaximumFileBytes)));
            if (storage.PolicyVersion > 0)
            {
                // With a known policy, a quota line and an expiry line are put first. The quota
                // counts projects plus reserved ones, so 3 and 2 show as 5. The final order is
                // quota, expiry, used, pending, hint and retention rule.
                lines.Insert(0, _t.F("Library.ProjectQuota", storage.ProjectCount + storage.ReservedProjectCount,
                    storage.MaxProjects is { } maximumProjects
                        ? maximumProjects.ToString(CultureInfo.InvariantCulture)
                        : _t.T("Library.QuotaUnlimited"), storage.ProjectCount, storage.ReservedProjectCount));
                lines.Insert(1, storage.NextExpiryAt is { } expiry
                    ? _t.F("Library.NextExpiry", expiry.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
                    : _t.T("Library.NoActiveCloud"));
                lines.Add(_t.T("Library.RetentionRule"));
            }
            else lines.Add(_t.T("Library.PolicyUnavailable"));
            StorageLines = lines;
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException or OperationCanceledException)
        { StorageLines = new[] { _t.T("Library.StorageFailed") }; }
        OnPropertyChanged(nameof(StorageLines));
    }

    [RelayCommand]
    private void CloseSheets() => IsMenuOpen = IsRenameOpen = IsRemoveOpen = IsDeleteCloudOpen = IsStorageOpen = false;
    [RelayCommand]
    private void Close() { CloseSheets(); IsOpen = false; }

    public bool CheckAccount()
    {
        // An unchanged account keeps the current state.
        if (_owner == _service.AccountScope) return true;
        // On an account change, every cached selection, row, sheet and message is cleared, so
        // nothing from the previous account stays visible.
        _owner = _service.AccountScope; _initialized = false; _selected = null; _deleteTarget = null;
        Items.Clear(); CloseSheets(); Status = string.Empty; Message = string.Empty;
        OnPropertyChanged(nameof(IsEmpty));
        return true;
    }
}
