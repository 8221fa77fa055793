/*
 * Mirrors the host editor's bookmark batch state into bindable properties for a batch dialog and
 * sends user edits and commands back to the host. Refresh reads the host's current batch and
 * rewrites every property while a syncing flag is set, so the change handlers do not echo those
 * writes back as edits. SyncRows reconciles the Rows collection with the batch's row list in
 * place, reusing row view models by Rid. Each command delegates to a host method. Confirm hands
 * the host the token of the batch state that was last rendered.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class BookmarkBatchViewModel : ObservableObject
{
    private readonly CadEditorViewModel _host;
    /// <summary>
    /// True while Refresh or BuildOptions write properties; the Raw, ManualHeight, SelectedMode and
    /// SelectedStyle handlers check it and skip the host call, so programmatic updates are not
    /// treated as user input.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Token of the batch state seen by the most recent Refresh, or 0 when there is no batch; it is
    /// what ConfirmCommand passes to the host.
    /// </summary>
    private long _renderedToken;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _raw = "";
    [ObservableProperty] private IReadOnlyList<BookmarkBatchLine> _lines = Array.Empty<BookmarkBatchLine>();
    [ObservableProperty] private string _notice = "";
    [ObservableProperty] private string _parseText = "";
    [ObservableProperty] private bool _isParsePrimary;
    [ObservableProperty] private string _manualHeight = "";
    [ObservableProperty] private bool _isManualMode;
    [ObservableProperty] private IReadOnlyList<PpTabItem> _modeOptions = Array.Empty<PpTabItem>();
    [ObservableProperty] private PpTabItem? _selectedMode;
    [ObservableProperty] private IReadOnlyList<PpTabItem> _styleOptions = Array.Empty<PpTabItem>();
    [ObservableProperty] private PpTabItem? _selectedStyle;
    [ObservableProperty] private bool _hasRows;
    [ObservableProperty] private bool _canRevertRaw;
    [ObservableProperty] private bool _isGenerating;
    [ObservableProperty] private bool _canGenerate;
    [ObservableProperty] private string _fixText = "";
    [ObservableProperty] private string _fixRid = "";
    [ObservableProperty] private bool _canAck;
    [ObservableProperty] private string _confirmText = "";
    [ObservableProperty] private bool _canConfirm;
    /// <summary>
    /// Kept in the same order as the batch's rows by SyncRows, with existing items reused by Rid
    /// rather than recreated.
    /// </summary>
    public ObservableCollection<BookmarkBatchRowViewModel> Rows { get; } = new();

    internal BookmarkBatchViewModel(CadEditorViewModel host)
    {
        _host = host;
        ParseCommand = new RelayCommand(_host.ParseBookmarkBatch);
        AddRowCommand = new RelayCommand(() =>
        {
            // The new row goes after the state's last row; the Rid is null when there is no state
            // or it has no rows.
            var last = _host.BookmarkBatchState?.Rows.LastOrDefault();
            _host.InsertBookmarkBatchRow(last?.Rid);
        });
        DiscardCommand = new RelayCommand(_host.DiscardBookmarkBatch);
        LaterCommand = new RelayCommand(_host.CloseBookmarkBatchWindow);
        RevertRawCommand = new RelayCommand(_host.RevertBookmarkBatchRaw);
        // AllowConcurrentExecutions keeps the command executable while a previous generate task is
        // still running; stopping a run goes through CancelGenerateCommand.
        GenerateCommand = new AsyncRelayCommand(_host.GenerateBookmarkBatchAsync, AsyncRelayCommandOptions.AllowConcurrentExecutions);
        CancelGenerateCommand = new RelayCommand(_host.CancelBookmarkBatchGenerate);
        // FixRid is empty when Refresh found no failing selected row, and the command then does
        // nothing.
        FixCommand = new RelayCommand(() => { if (FixRid.Length > 0) _host.FocusBookmarkBatchRow(FixRid); });
        AckCommand = new RelayCommand(_host.AckBookmarkBatch);
        // CaptureConfirm runs when the command executes, so the token used is the one from the
        // Refresh before that moment.
        ConfirmCommand = new AsyncRelayCommand(() => CaptureConfirm()());
        BuildOptions();
    }

    public IRelayCommand ParseCommand { get; }
    public IRelayCommand AddRowCommand { get; }
    public IRelayCommand DiscardCommand { get; }
    public IRelayCommand LaterCommand { get; }
    public IRelayCommand RevertRawCommand { get; }
    public IAsyncRelayCommand GenerateCommand { get; }
    public IRelayCommand CancelGenerateCommand { get; }
    public IRelayCommand FixCommand { get; }
    public IRelayCommand AckCommand { get; }
    public IAsyncRelayCommand ConfirmCommand { get; }

    public bool HasFix => FixRid.Length > 0;
    public bool HasNotice => Notice.Length > 0;
    public bool ShowGenerate => !IsGenerating;
    public bool ShowParseSoft => !IsParsePrimary;
    public string RawName => CadEditorViewModel.BmkT("Design.Bookmark.Batch.RawName");
    public string RawWatermark => CadEditorViewModel.BmkT("Design.Bookmark.Batch.RawWatermark");
    public string AddRowText => CadEditorViewModel.BmkT("Design.Bookmark.Batch.AddRow");
    public string ModeName => CadEditorViewModel.BmkT("Design.Bookmark.Batch.Mode.Name");
    public string ManualHeightLabel => CadEditorViewModel.BmkT("Design.Bookmark.Batch.Mode.ManualHeight");
    public string StyleName => CadEditorViewModel.BmkT("Design.Bookmark.Batch.Style.Name");
    public string DiscardText => CadEditorViewModel.BmkT("Design.Bookmark.Batch.Action.Discard");
    public string LaterText => CadEditorViewModel.BmkT("Design.Bookmark.Batch.Action.Later");
    public string RevertRawText => CadEditorViewModel.BmkT("Design.Bookmark.Batch.Action.RevertRaw");
    public string GenerateText => CadEditorViewModel.BmkT("Design.Bookmark.Batch.Action.Generate");
    public string CancelGenerateText => CadEditorViewModel.BmkT("Design.Bookmark.Batch.Action.CancelGenerate");
    public string AckText => CadEditorViewModel.BmkT("Design.Bookmark.Batch.Action.Ack");

    public event Action<string>? FocusRequested;

    /// <summary>
    /// Joins line texts with a full-width vertical bar, e.g. lines "A" and "B" give "A｜B".
    /// </summary>
    internal string LinesText => string.Join("｜", Lines.Select(l => l.Text));

    internal void Show()
    {
        // Options are rebuilt first so Refresh can match SelectedMode and SelectedStyle against
        // the current option lists.
        BuildOptions();
        Refresh();
        IsOpen = true;
    }

    internal void Hide() => IsOpen = false;

    internal void RequestFocus(string rid) => FocusRequested?.Invoke(rid);

    internal Func<Task<BookmarkBatchCommitCheck>> CaptureConfirm()
    {
        // The token is read now and held by the closure; a later Refresh that changes
        // _renderedToken does not alter a delegate already captured.
        var token = _renderedToken;
        return () => _host.ConfirmBookmarkBatchAsync(token);
    }

    internal void Refresh()
    {
        var b = _host.BookmarkBatchState;
        _syncing = true;
        try
        {
            IsBusy = _host.IsBookmarkBatchCommitting;
            Title = CadEditorViewModel.BmkT("Design.Bookmark.Batch.Title");
            Notice = _host.BookmarkBatchNotice ?? "";
            // With no batch, every property is reset to empty or disabled, the token becomes 0 and
            // Rows is cleared.
            if (b is null)
            {
                _renderedToken = 0;
                Raw = "";
                Lines = Array.Empty<BookmarkBatchLine>();
                Rows.Clear();
                HasRows = false;
                ParseText = CadEditorViewModel.BmkT("Design.Bookmark.Batch.Parse.First");
                IsParsePrimary = false;
                ManualHeight = "";
                IsManualMode = false;
                CanRevertRaw = false;
                IsGenerating = false;
                CanGenerate = false;
                FixRid = "";
                FixText = "";
                CanAck = false;
                ConfirmText = CadEditorViewModel.BmkF("Design.Bookmark.Batch.Action.Confirm", 0);
                CanConfirm = false;
                return;
            }
            var selected = b.SelectedRows;
            var generating = b.Status == "gen";
            var ready = b.Status == "ready";
            // The first selected row that has no result or whose result is not Ok; it is only
            // searched when Status is "ready", otherwise null.
            var bad = ready ? selected.FirstOrDefault(r => !b.Results.TryGetValue(r.Rid, out var x) || !x.Ok) : null;
            _renderedToken = b.Token;
            Raw = b.Raw;
            var lines = _host.BookmarkBatchLines(b);
            // Assigned only when the contents differ, so rebuilding an equal sequence raises no
            // change notification.
            if (!Lines.SequenceEqual(lines)) Lines = lines;
            // Label is "First" when nothing is parsed yet, "New" when the raw text was edited
            // after parsing, and "Again" otherwise.
            ParseText = CadEditorViewModel.BmkT(b.Rows.Count == 0 ? "Design.Bookmark.Batch.Parse.First" : b.RawDirty ? "Design.Bookmark.Batch.Parse.New" : "Design.Bookmark.Batch.Parse.Again");
            IsParsePrimary = b.RawDirty;
            ManualHeight = b.ManualHeight;
            IsManualMode = b.Mode == "man";
            SelectedMode = ModeOptions.FirstOrDefault(o => (string?)o.Value == b.Mode);
            // The stored style is passed through BookmarkParameterResolver.Style before being
            // matched against option values, the same form OnSelectedStyleChanged compares with.
            SelectedStyle = StyleOptions.FirstOrDefault(o => (string?)o.Value == BookmarkParameterResolver.Style(b.Style));
            SyncRows(b);
            HasRows = b.Rows.Count > 0;
            CanRevertRaw = b.RawDirty && b.Rows.Count > 0;
            IsGenerating = generating;
            // Generating needs at least one selected row and raw text that has not been edited
            // since the last parse.
            CanGenerate = selected.Count > 0 && !b.RawDirty;
            FixRid = bad?.Rid ?? "";
            FixText = bad is null ? "" : CadEditorViewModel.BmkF("Design.Bookmark.Batch.Action.Fix", BookmarkBatch.LineLabel(bad));
            CanAck = b.TextOff && !b.Ack;
            ConfirmText = CadEditorViewModel.BmkF("Design.Bookmark.Batch.Action.Confirm", selected.Count);
            // Needs status "ready", unedited raw text, no failing selected row, between 1 and 50
            // selected rows, an acknowledgement whenever TextOff is set, and no commit in
            // progress; e.g. 51 selected rows with all results Ok still leaves it disabled.
            CanConfirm = ready && !b.RawDirty && bad is null && selected.Count > 0 && selected.Count <= 50 && (!b.TextOff || b.Ack) && !IsBusy;
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// Rows whose Rid has left the batch are removed first. Then for each index i the matching Rid
    /// is searched from i onward: it is inserted when missing or moved to i when found later.
    /// Example: Rows [a,b,c] and batch [c,a]: removal gives [a,c]; at i=0 c is found at 1 and
    /// moved, giving [c,a]; at i=1 a is already in place. Each row then syncs from its batch entry.
    /// </summary>
    private void SyncRows(BookmarkBatch b)
    {
        var ids = b.Rows.Select(r => r.Rid).ToHashSet(StringComparer.Ordinal);
        for (var i = Rows.Count - 1; i >= 0; i--) if (!ids.Contains(Rows[i].Rid)) Rows.RemoveAt(i);
        for (var i = 0; i < b.Rows.Count; i++)
        {
            var rid = b.Rows[i].Rid;
            var cur = -1;
            for (var j = i; j < Rows.Count; j++) if (Rows[j].Rid == rid) { cur = j; break; }
            if (cur < 0) Rows.Insert(i, new BookmarkBatchRowViewModel(_host, rid));
            else if (cur != i) Rows.Move(cur, i);
            Rows[i].Sync(b, b.Rows[i]);
        }
    }

    /// <summary>
    /// Builds three fixed mode options with values "each", "uni" and "man", plus one style option
    /// per entry of BookmarkTemplateDefinition.Styles whose value is the style name. The syncing
    /// flag keeps selection changes during the rebuild from reaching the host.
    /// </summary>
    private void BuildOptions()
    {
        _syncing = true;
        try
        {
            ModeOptions =
            [
                new(CadEditorViewModel.BmkT("Design.Bookmark.Batch.Mode.Each"), null, true, "Design.Bookmark.Batch.Mode.each", "each"),
                new(CadEditorViewModel.BmkT("Design.Bookmark.Batch.Mode.Uniform"), null, true, "Design.Bookmark.Batch.Mode.uni", "uni"),
                new(CadEditorViewModel.BmkT("Design.Bookmark.Batch.Mode.Manual"), null, true, "Design.Bookmark.Batch.Mode.man", "man")
            ];
            var items = new List<PpTabItem>();
            items.AddRange(BookmarkTemplateDefinition.Styles.Select(style => new PpTabItem(
                CadEditorViewModel.BookmarkBatchStyleLabel(style),
                null,
                true,
                "Design.Bookmark.Batch.Style." + style,
                style)));
            StyleOptions = items;
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// Forwards only user edits of the raw text; null is sent as an empty string.
    /// </summary>
    partial void OnRawChanged(string value)
    {
        if (!_syncing) _host.SetBookmarkBatchRaw(value ?? "");
    }

    /// <summary>
    /// HasNotice, ShowParseSoft, ShowGenerate and HasFix are computed, so their notifications are
    /// raised from the handlers of the properties they read.
    /// </summary>
    partial void OnNoticeChanged(string value) => OnPropertyChanged(nameof(HasNotice));

    partial void OnIsParsePrimaryChanged(bool value) => OnPropertyChanged(nameof(ShowParseSoft));

    partial void OnManualHeightChanged(string value)
    {
        if (!_syncing) _host.SetBookmarkBatchManualHeight(value ?? "");
    }

    partial void OnSelectedModeChanged(PpTabItem? value)
    {
        // Only a string option value is forwarded; a null selection, such as when no option
        // matched the batch mode, is ignored.
        if (!_syncing && value?.Value is string mode) _host.SetBookmarkBatchMode(mode);
    }

    partial void OnSelectedStyleChanged(PpTabItem? value)
    {
        if (_syncing || value?.Value is not string style) return;
        var b = _host.BookmarkBatchState;
        // Skipped when there is no batch or the chosen style already equals the current style, so
        // Refresh's own selection never triggers a redundant update.
        if (b is null || BookmarkParameterResolver.Style(b.Style) == style) return;
        // The style is sent as a one-entry parameter dictionary keyed "style" with an enum value.
        _host.SetBookmarkBatchStyle(new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["style"] = new TemplateEnumValue(style),
        });
    }

    partial void OnIsGeneratingChanged(bool value) => OnPropertyChanged(nameof(ShowGenerate));

    partial void OnFixRidChanged(string value) => OnPropertyChanged(nameof(HasFix));
}
