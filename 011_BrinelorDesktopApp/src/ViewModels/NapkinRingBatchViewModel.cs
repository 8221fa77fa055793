/*
 * Mirrors the host editor's napkin ring batch state into bindable properties and sends user edits
 * and commands back to the host. Refresh reads the host's current batch and rewrites every
 * displayed property while _syncing is set, so change hooks that would otherwise write back to the
 * host stay silent during that copy. Edits to the raw text, manual height, mode and style go
 * through the generated change hooks straight to host setters. Rows are reconciled in place by rid
 * rather than rebuilt. Confirmation passes the token of the last rendered batch to the host.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

// Napkin ring batch editor sheet; its actions are delegated to the host editor.
public sealed partial class NapkinRingBatchViewModel : ObservableObject
{
    private readonly CadEditorViewModel _host;
    /// <summary>
    /// True only inside Refresh and BuildOptions; the change hooks check it so values copied from
    /// the host are not sent back as user edits.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Token of the batch last copied by Refresh, or 0 when there is no batch; CaptureConfirm reads
    /// it.
    /// </summary>
    private long _renderedToken;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isParsePrimary;
    [ObservableProperty] private bool _isManualMode;
    [ObservableProperty] private PpTabItem? _selectedMode;
    [ObservableProperty] private PpTabItem? _selectedStyle;
    [ObservableProperty] private bool _hasRows;
    [ObservableProperty] private bool _canRevertRaw;
    [ObservableProperty] private bool _isGenerating;
    [ObservableProperty] private bool _canGenerate;
    [ObservableProperty] private bool _canAck;
    [ObservableProperty] private bool _canConfirm;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _raw = "";
    [ObservableProperty] private IReadOnlyList<NapkinRingBatchLine> _lines = Array.Empty<NapkinRingBatchLine>();
    [ObservableProperty] private string _notice = "";
    [ObservableProperty] private string _parseText = "";
    [ObservableProperty] private string _manualHeight = "";
    [ObservableProperty] private IReadOnlyList<PpTabItem> _modeOptions = Array.Empty<PpTabItem>();
    [ObservableProperty] private IReadOnlyList<PpTabItem> _styleOptions = Array.Empty<PpTabItem>();

    [ObservableProperty] private string _fixText = "";
    [ObservableProperty] private string _fixRid = "";
    [ObservableProperty] private string _confirmText = "";

    public ObservableCollection<NapkinRingBatchRowViewModel> Rows { get; } = new();

    internal NapkinRingBatchViewModel(CadEditorViewModel host)
    {
        _host = host;
        ParseCommand = new RelayCommand(host.ParseNapkinRingBatch);
        // New rows go after the last row's rid; with no batch or no rows, null is passed.
        AddRowCommand = new RelayCommand(() => _host.InsertNapkinRingBatchRow(_host.NapkinRingBatchState?.Rows.LastOrDefault()?.Rid));
        DiscardCommand = new RelayCommand(host.DiscardNapkinRingBatch);
        LaterCommand = new RelayCommand(host.CloseNapkinRingBatchWindow);
        RevertRawCommand = new RelayCommand(host.RevertNapkinRingBatchRaw);
        // Concurrent executions are allowed, so a new invocation is not blocked while an earlier
        // generation task is still running.
        GenerateCommand = new AsyncRelayCommand(host.GenerateNapkinRingBatchAsync, AsyncRelayCommandOptions.AllowConcurrentExecutions);
        CancelGenerateCommand = new RelayCommand(host.CancelNapkinRingBatchGenerate);
        // Does nothing when FixRid is empty, which Refresh sets when no failing row exists.
        FixCommand = new RelayCommand(() => { if (FixRid.Length > 0) _host.FocusNapkinRingBatchRow(FixRid); });
        AckCommand = new RelayCommand(host.AckNapkinRingBatch);
        // CaptureConfirm runs when the command executes, so the token sent is the one rendered at
        // click time.
        ConfirmCommand = new AsyncRelayCommand(() => CaptureConfirm()());
        // Filled here so the option lists are ready before the first Show; Show fills them again.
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

    public string RawName => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.RawName");
    public string RawWatermark => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.RawWatermark");
    public string AddRowText => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.AddRow");
    public string ModeName => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Mode.Name");
    public string ManualHeightLabel => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Mode.ManualHeight");
    public string StyleName => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Style.Name");
    public string DiscardText => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Action.Discard");
    public string LaterText => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Action.Later");
    public string RevertRawText => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Action.RevertRaw");
    public string GenerateText => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Action.Generate");
    public string CancelGenerateText => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Action.CancelGenerate");
    public string AckText => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Action.Ack");

    public event Action<string>? FocusRequested;

    /// <summary>
    /// Joins line texts with a fullwidth bar, e.g. "A" and "B" give "A｜B"; no lines give "".
    /// </summary>
    internal string LinesText => string.Join("｜", Lines.Select(l => l.Text));

    internal void Show()
    {
        // Options are rebuilt before Refresh so that SelectedMode and SelectedStyle are looked up
        // in the new lists.
        BuildOptions();
        Refresh();
        IsOpen = true;
    }

    internal void Hide() => IsOpen = false;

    internal void RequestFocus(string rid) => FocusRequested?.Invoke(rid);

    internal Func<Task<NapkinRingBatchCommitCheck>> CaptureConfirm()
    {
        // The token is read now, not when the returned function runs, so a later Refresh cannot
        // change a token that was already captured.
        var token = _renderedToken;
        return () => _host.ConfirmNapkinRingBatchAsync(token);
    }

    internal void Refresh()
    {
        var batch = _host.NapkinRingBatchState;
        // Every assignment below happens while _syncing is set; the finally block clears it even
        // on an early return or an exception.
        _syncing = true;
        try
        {
            IsBusy = _host.IsNapkinRingBatchCommitting;
            Title = CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Title");
            Notice = _host.NapkinRingBatchNotice ?? "";
            // With no batch, every field is reset and the confirm label is formatted with a count
            // of 0.
            if (batch is null)
            {
                _renderedToken = 0;
                Raw = "";
                Lines = Array.Empty<NapkinRingBatchLine>();
                Rows.Clear();
                HasRows = false;
                ParseText = CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Parse.First");
                IsParsePrimary = false;
                ManualHeight = "";
                IsManualMode = false;
                CanRevertRaw = false;
                IsGenerating = false;
                CanGenerate = false;
                FixRid = ""; FixText = "";
                CanAck = false;
                ConfirmText = CadEditorViewModel.NkrF("Design.NapkinRing.Batch.Action.Confirm", (object)0);
                CanConfirm = false;
                return;
            }
            var rows = batch.SelectedRows;
            var genStarted = batch.Status == "gen";
            var confirmReady = batch.Status == "ready";
            // First selected row without a successful result.
            var fix = confirmReady
                ? rows.FirstOrDefault(row => !batch.Results.TryGetValue(row.Rid, out var result) || !result.Ok)
                : null;
            // From here on, all state comes from the batch; the statuses "gen" and "ready" drive
            // IsGenerating and confirm readiness.
            _renderedToken = batch.Token;
            Raw = batch.Raw;
            var lines = _host.NapkinRingBatchLines(batch);
            // Lines is reassigned only when the host's lines differ element by element, so an
            // unchanged list raises no property change.
            if (!Lines.SequenceEqual(lines)) Lines = lines;
            // With no parsed rows the label is First; otherwise it is New when the raw text was
            // edited after parsing, and Again when it was not.
            ParseText = CadEditorViewModel.NkrT(batch.Rows.Count == 0 ? "Design.NapkinRing.Batch.Parse.First"
                : batch.RawDirty ? "Design.NapkinRing.Batch.Parse.New" : "Design.NapkinRing.Batch.Parse.Again");
            IsParsePrimary = batch.RawDirty;
            ManualHeight = batch.ManualHeight;
            IsManualMode = batch.Mode == "man";
            // Value is cast to string; if no option matches the batch mode, the selection becomes
            // null.
            SelectedMode = ModeOptions.FirstOrDefault(o => (string)o.Value! == batch.Mode);
            // The batch style is normalized by the resolver before it is matched against the
            // option values.
            SelectedStyle = StyleOptions.FirstOrDefault(o => (string)o.Value! == NapkinRingParameterResolver.Style(batch.Style));
            SyncRows(batch);
            HasRows = batch.Rows.Count > 0;
            // Reverting needs both an edited raw text and existing parsed rows to return to.
            CanRevertRaw = batch.RawDirty && batch.Rows.Count > 0;
            IsGenerating = genStarted;
            // Generation needs at least one selected row and no unparsed raw edits.
            CanGenerate = rows.Count > 0 && !batch.RawDirty;
            FixRid = fix?.Rid ?? "";
            FixText = fix is null ? "" : CadEditorViewModel.NkrF("Design.NapkinRing.Batch.Action.Fix",
                NapkinRingBatch.LineLabel(fix));
            // An acknowledgement is offered only while TextOff is set and not yet acknowledged.
            CanAck = batch.TextOff && !batch.Ack;
            ConfirmText = CadEditorViewModel.NkrF("Design.NapkinRing.Batch.Action.Confirm", (object)rows.Count);
            // All of these must hold: status ready, no raw edits, no failing row, 1 to 50 selected
            // rows, TextOff acknowledged if set, and not busy. For example, 51 successful rows
            // give false. IsBusy was already set earlier in this Refresh.
            CanConfirm = confirmReady && !batch.RawDirty && fix is null && rows.Count > 0
                && rows.Count <= 50 && (!batch.TextOff || batch.Ack) && !IsBusy;
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// Rows absent from the batch are dropped first; then, for each batch position, the matching
    /// row is inserted or moved there and synced. Existing row view models are kept. Example: view
    /// [a,b,c] and batch [c,a] give [a,c] after removal, then c moves to index 0, giving [c,a].
    /// </summary>
    private void SyncRows(NapkinRingBatch batch)
    {
        var rids = batch.Rows.Select(r => r.Rid).ToHashSet(StringComparer.Ordinal);
        for (var i = Rows.Count - 1; i >= 0; i--)
            if (!rids.Contains(Rows[i].Rid)) Rows.RemoveAt(i);
        for (var i = 0; i < batch.Rows.Count; i++)
        {
            var rid = batch.Rows[i].Rid;
            var existing = -1;
            // The search starts at i because positions before i already hold the batch order.
            for (var j = i; j < Rows.Count; j++) if (Rows[j].Rid == rid) { existing = j; break; }
            if (existing < 0) Rows.Insert(i, new NapkinRingBatchRowViewModel(_host, rid));
            else if (existing != i) Rows.Move(existing, i);
            Rows[i].Sync(batch, batch.Rows[i]);
        }
    }

    private void BuildOptions()
    {
        // Set so that any selection change raised while the lists are swapped is not forwarded to
        // the host.
        _syncing = true;
        try
        {
            // The last argument of each item is the value that Refresh compares with batch.Mode
            // and that the mode hook passes to the host.
            ModeOptions =
            [
                new PpTabItem(CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Mode.Each"), null, true, "Design.NapkinRing.Batch.Mode.each", "each"),
                new PpTabItem(CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Mode.Uniform"), null, true, "Design.NapkinRing.Batch.Mode.uni", "uni"),
                new PpTabItem(CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Mode.Manual"), null, true, "Design.NapkinRing.Batch.Mode.man", "man"),
            ];
            var styles = new List<PpTabItem>();
            // One option per template style, with the style string itself as its value.
            styles.AddRange(NapkinRingTemplateDefinition.Styles.Select(style => new PpTabItem(
                CadEditorViewModel.NapkinRingBatchStyleLabel(style), null, true,
                "Design.NapkinRing.Batch.Style." + style, style)));
            StyleOptions = styles;
        }
        finally { _syncing = false; }
    }

    partial void OnRawChanged(string value)
    {
        // A null value is sent as "".
        if (!_syncing) _host.SetNapkinRingBatchRaw(value ?? "");
    }

    partial void OnNoticeChanged(string value) => OnPropertyChanged(nameof(HasNotice));
    partial void OnIsParsePrimaryChanged(bool value) => OnPropertyChanged(nameof(ShowParseSoft));

    partial void OnManualHeightChanged(string value)
    {
        if (!_syncing) _host.SetNapkinRingBatchManualHeight(value ?? "");
    }

    partial void OnSelectedModeChanged(PpTabItem? value)
    {
        // A null selection or a non-string value is ignored.
        if (_syncing || value?.Value is not string mode) return;
        _host.SetNapkinRingBatchMode(mode);
    }

    partial void OnSelectedStyleChanged(PpTabItem? value)
    {
        if (_syncing || value?.Value is not string style) return;
        // No host call is made when there is no batch or when the normalized current style already
        // equals the selection.
        if (_host.NapkinRingBatchState is not { } current
            || NapkinRingParameterResolver.Style(current.Style) == style) return;
        // The style is sent as a one-entry dictionary, keyed "style" with ordinal comparison.
        _host.SetNapkinRingBatchStyle(new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["style"] = new TemplateEnumValue(style),
        });
    }

    /// <summary>
    /// Raises change notices for the derived ShowGenerate, and HasFix below, since they have no
    /// backing fields of their own.
    /// </summary>
    partial void OnIsGeneratingChanged(bool value) => OnPropertyChanged(nameof(ShowGenerate));
    partial void OnFixRidChanged(string value) => OnPropertyChanged(nameof(HasFix));
}
