/*
 * Presents one row of the napkin-ring batch editor. Sync copies a batch row and its result into
 * observable properties for the view. Edits to the name or selection flow back to the host, and
 * the four commands ask the host to move, insert or delete the row by its Rid. The _syncing flag
 * keeps Sync's own assignments from being sent back as edits.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class NapkinRingBatchRowViewModel : ObservableObject
{
    private readonly CadEditorViewModel _host;
    /// <summary>
    /// True only while Sync runs; the change handlers check it so values written from the batch are
    /// not sent back to the host as user edits.
    /// </summary>
    private bool _syncing;

    internal NapkinRingBatchRowViewModel(CadEditorViewModel host, string rid)
    {
        _host = host; Rid = rid;
        // Commands capture the row id, not a position; up passes -1 and down +1 to the host.
        MoveUpCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => { host.MoveNapkinRingBatchRow(rid, -1); });
        MoveDownCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => { host.MoveNapkinRingBatchRow(rid, 1); });
        InsertCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => { host.InsertNapkinRingBatchRow(rid); });
        DeleteCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => { host.DeleteNapkinRingBatchRow(rid); });
    }

    public string Rid { get; }
    public CommunityToolkit.Mvvm.Input.IRelayCommand MoveUpCommand { get; }
    public CommunityToolkit.Mvvm.Input.IRelayCommand MoveDownCommand { get; }
    public CommunityToolkit.Mvvm.Input.IRelayCommand InsertCommand { get; }
    public CommunityToolkit.Mvvm.Input.IRelayCommand DeleteCommand { get; }
    public string RowAutomationId => "Design.NapkinRing.Batch.Row." + Rid;
    public string NameAutomationId => RowAutomationId + ".Name";
    public string SelectAutomationId => RowAutomationId + ".Select";
    public string StatusAutomationId => RowAutomationId + ".Status";
    public string UpAutomationId => RowAutomationId + ".Up";
    public string DownAutomationId => RowAutomationId + ".Down";
    public string InsertAutomationId => RowAutomationId + ".Insert";
    public string DeleteAutomationId => RowAutomationId + ".Delete";
    public string UpName => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Row.Up");
    public string DownName => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Row.Down");
    public string InsertName => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Row.Insert");
    public string DeleteName => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Row.Delete");
    public string SelectName => CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Row.Select");
    /// <summary>
    /// Depends on LineLabel, so OnLineLabelChanged raises a change for this property whenever the
    /// label changes.
    /// </summary>
    public string NameFieldName => CadEditorViewModel.NkrF("Design.NapkinRing.Batch.Row.NameField", LineLabel);

    [ObservableProperty] private string _lineLabel = ""; [ObservableProperty] private string _name = "";
    [ObservableProperty] private bool _isSelected; [ObservableProperty] private string _scalarText = "";
    [ObservableProperty] private bool _isOverLimit; [ObservableProperty] private string _heightText = "";
    [ObservableProperty] private string _sizeText = ""; [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isFailed; [ObservableProperty] private bool _isInsertable;
    [ObservableProperty] private bool _isFocused;

    internal void Sync(NapkinRingBatch batch, NapkinRingBatchRow row)
    {
        _syncing = true;
        try
        {
            // Null when the batch has no result for this row yet; height and size then show the
            // None text and both status flags stay false.
            var r = System.Collections.Generic.CollectionExtensions.GetValueOrDefault(batch.Results, row.Rid);
            var scalars = NapkinRingParameterResolver.ScalarLength(row.Name);
            var na = CadEditorViewModel.NkrT("Design.NapkinRing.Batch.Row.None");
            LineLabel = NapkinRingBatch.LineLabel(row);
            Name = row.Name;
            IsSelected = row.Selected;
            // A duplicate row shows the duplicate text instead of the scalar text; either text
            // gets the count and the limit of 32.
            ScalarText = CadEditorViewModel.NkrF(batch.IsDuplicate(row) ? "Design.NapkinRing.Batch.Row.Duplicate" : "Design.NapkinRing.Batch.Row.Scalars", scalars, 32);
            // Over the limit only above 32: a count of 33 sets the flag, 32 does not.
            IsOverLimit = scalars > 32;
            HeightText = CadEditorViewModel.NkrF("Design.NapkinRing.Batch.Row.Height", r?.Height is double h ? NapkinRingParameterResolver.R(h, 2) : na);
            // Needs exactly three envelope values, formatted and joined with ×; any other count
            // shows the None text.
            SizeText = CadEditorViewModel.NkrF("Design.NapkinRing.Batch.Row.Size", r?.Envelope is { Count: 3 } e ? NapkinRingParameterResolver.R(e[0], 1) + "×" + NapkinRingParameterResolver.R(e[1], 1) + "×" + NapkinRingParameterResolver.R(e[2], 1) : na);
            StatusText = _host.NapkinRingBatchRowStatus(batch, row);
            // At most one of these two flags is true, and neither is true for an unselected row.
            IsFailed = row.Selected && r is not null && !r.Ok;
            IsInsertable = row.Selected && r is not null && r.Ok;
            IsFocused = batch.Focus == row.Rid;
        }
        finally { _syncing = false; }
    }

    partial void OnLineLabelChanged(string value) => OnPropertyChanged(nameof(NameFieldName));

    /// <summary>
    /// A null name is stored as empty, and only the changed field is passed to the host.
    /// </summary>
    partial void OnNameChanged(string value) { if (!_syncing) _host.SetNapkinRingBatchRow(Rid, name: value ?? ""); }
    partial void OnIsSelectedChanged(bool value) { if (!_syncing) _host.SetNapkinRingBatchRow(Rid, selected: value); }
}
