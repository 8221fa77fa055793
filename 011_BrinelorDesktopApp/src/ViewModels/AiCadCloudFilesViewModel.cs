/*
 * Shows the saved cloud versions of one project as a paged list of rows, each row carrying
 * commands to restore that version into the editor or to ask for its deletion. OpenAsync resets
 * the panel and reads the first page, and LoadMore continues from the cursor the previous page
 * returned. Reads, restore and delete share one busy flag, so only one of them runs at a time,
 * except that a newly opened first read goes ahead regardless. A generation counter and the
 * account scope recorded at open let late replies from an older open or another account be
 * dropped. Deletion takes two steps: a row's delete command records the target and opens the
 * prompt, then ConfirmDelete or CancelDelete finishes it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiServer.Contracts;
using Brinelor.Desktop.AiCad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class AiCadCloudFilesViewModel : ObservableObject
{
    private readonly IAiCadLibraryService _service;
    private readonly IAiCadEditorTarget _editor;
    private readonly AiCadText _text;
    /// <summary>
    /// Project whose versions are listed; set by OpenAsync and reused for every page read.
    /// </summary>
    private Guid _project;
    /// <summary>
    /// Cursor taken from the last page's Next; null before the first page arrives and after the
    /// final page.
    /// </summary>
    private Guid? _next;
    /// <summary>
    /// Shared by reads, restore and delete so that at most one is in flight; a first-page read
    /// ignores it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Bumped by each OpenAsync; a read captures it and drops its result if another open happened
    /// meanwhile.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Account scope at open time; reads and restore stop once the service reports a different
    /// scope.
    /// </summary>
    private string _owner;
    /// <summary>
    /// Version picked by a row's delete command and waiting for confirmation.
    /// </summary>
    private CadCloudFile? _deleteTarget;

    /// <summary>A further page of versions exists while the last page returned a next cursor.</summary>
    public bool HasMore => _next is not null;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _status;
    [ObservableProperty] private bool _isDeleteOpen;

    public AiCadCloudFilesViewModel(
        IAiCadLibraryService service,
        IAiCadEditorTarget editor,
        AiCadText text)
    {
        _service = service;
        _editor = editor;
        _text = text;
        _owner = string.Empty;
        _status = string.Empty;
        Items = [];
    }

    public ObservableCollection<AiCadCloudFileRow> Items { get; }

    public async Task OpenAsync(Guid projectId)
    {
        _project = projectId;
        // Incrementing before the read makes any read still pending from an earlier open see a
        // mismatch and leave Items alone.
        _generation++;
        _next = null;
        _owner = _service.AccountScope;
        Items.Clear();
        IsOpen = true;
        Status = _text.T("Library.ReadingVersions");
        // A null cursor asks for the first page, which skips the busy check so reopening is not
        // blocked by an older read.
        await ReadAsync(null);
    }

    private async Task ReadAsync(Guid? cursor)
    {
        // One request at a time, except that a first page from a newer open supersedes an older read,
        // and nothing is read once the account scope no longer matches the one the panel opened with.
        if ((_busy && cursor is not null) || _owner != _service.AccountScope) return;
        var generation = _generation;
        _busy = true;
        try
        {
            var page = await _service.FileHistoryAsync(
                _project,
                cursor,
                CancellationToken.None);
            // A reply arriving after a reopen or an account switch is discarded; the finally block
            // still runs.
            if (generation != _generation || _owner != _service.AccountScope) return;
            // The first page replaces the rows, later pages append to them.
            if (cursor is null) Items.Clear();
            // Sorting is newest first within each page only; rows from a later page go after the
            // earlier ones.
            foreach (var file in page.Files.OrderByDescending(f => f.CreatedAt))
            {
                // The row's commands capture this local, so each one acts on its own file.
                var captured = file;
                // Size shows in mebibytes with up to two decimals and a dot separator, e.g.
                // 1,572,864 / 1,048,576 = 1.5 gives "1.5"; a file without RetentionUntil gets the
                // unknown-expiry text.
                Items.Add(new AiCadCloudFileRow(
                    file,
                    _text.F(
                        "Library.VersionInfo",
                        (file.SizeBytes / 1_048_576d).ToString("0.##", CultureInfo.InvariantCulture),
                        _text.When(file.CreatedAt)),
                    file.RetentionUntil is { } date
                        ? _text.F("Library.Expires", _text.When(date))
                        : _text.T("Library.ExpiryUnknown"),
                    new AsyncRelayCommand(() => RestoreAsync(captured)),
                    new RelayCommand(() =>
                    {
                        _deleteTarget = captured;
                        IsDeleteOpen = true;
                    })));
            }
            _next = page.Next;
            // No rows gives the no-other-versions text, rows with a further cursor give the
            // load-more hint, otherwise the plain hint.
            Status = _text.T(Items.Count == 0
                ? "Library.NoOtherVersions"
                : HasMore ? "Library.LoadMoreHint" : "Library.VersionsHint");
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or
            InvalidOperationException or InvalidDataException or OperationCanceledException)
        {
            // A superseded read stays silent so it cannot overwrite the newer read's status.
            if (generation == _generation)
                Status = ex is InvalidDataException
                    ? _text.T("Library.InvalidData")
                    : _text.Error(ex, "Library.ReadLater");
        }
        finally
        {
            // Only the current generation's read clears the flag; a newer read has already set it
            // for itself.
            if (generation == _generation) _busy = false;
            // HasMore is computed, so the view is notified after every read, failed ones included.
            OnPropertyChanged(nameof(HasMore));
        }
    }

    /// <summary>
    /// Does nothing without a cursor; a request made while a read is running is dropped by
    /// ReadAsync.
    /// </summary>
    [RelayCommand]
    private Task LoadMoreAsync() =>
        _next is { } cursor ? ReadAsync(cursor) : Task.CompletedTask;

    /// <summary>
    /// Passes false for the accepted flag, so the service restores the historical file; the panel
    /// closes only after the editor has opened the restored project.
    /// </summary>
    private async Task RestoreAsync(CadCloudFile file)
    {
        if (_busy) return;
        _busy = true;
        Status = _text.T("Library.Reading");
        try
        {
            var project = await _service.RestoreFileAsync(
                file.ProjectId,
                file.Id,
                false,
                CancellationToken.None);
            // After an account switch the editor is not opened and the panel stays open.
            if (_owner != _service.AccountScope) return;
            await _editor.OpenLocalProjectAsync(project.ProjectId, CancellationToken.None);
            IsOpen = false;
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or
            InvalidOperationException or InvalidDataException or OperationCanceledException)
        {
            Status = ex is InvalidDataException
                ? _text.T("Library.InvalidData")
                : _text.Error(ex, "Library.ReadLater");
        }
        finally
        {
            _busy = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        // Copied first so the target used after the await cannot change.
        var file = _deleteTarget;
        if (file is null || _busy) return;
        _busy = true;
        try
        {
            await _service.DeleteFileAsync(file.ProjectId, file.Id, CancellationToken.None);
            // Only the matching row is removed locally; nothing is re-read and the cursor stays as
            // it was.
            var row = Items.FirstOrDefault(r => r.File.Id == file.Id);
            if (row is not null) Items.Remove(row);
            IsDeleteOpen = false;
            _deleteTarget = null;
            Status = _text.T("Library.Deleted");
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or
            InvalidOperationException or OperationCanceledException)
        {
            // The prompt and its target stay in place, so confirming again retries the delete.
            Status = _text.Error(ex, "Library.ReadLater");
        }
        finally
        {
            _busy = false;
        }
    }

    [RelayCommand]
    private void CancelDelete()
    {
        IsDeleteOpen = false;
        _deleteTarget = null;
    }

    [RelayCommand]
    private void Close() => IsOpen = false;
}
