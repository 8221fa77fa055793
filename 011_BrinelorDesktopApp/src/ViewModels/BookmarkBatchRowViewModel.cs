/*
 * View model for one row of the bookmark batch editor, identified by its Rid rather than its
 * position. The Up, Down, Insert and Delete commands and any user edits to Name or IsSelected are
 * forwarded to the host editor, keyed by that Rid. Sync pulls the batch's current row data and
 * result back into the row's display texts and flags. While Sync runs, the _syncing flag stops
 * those assignments from being sent back to the host.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels
{
    /// <summary>
    /// Quick Bookmark **batch** row: a bookmark line's label and identity (Rid) fixed —
    /// Up/Down/Insert/Delete only reorder or resize the batch via the host editor.
    /// Name / Selected sync live to the model; the 32-scalar overflow and the build
    /// status are explicit.
    /// </summary>
    public sealed partial class BookmarkBatchRowViewModel : ObservableObject
    {
        private readonly CadEditorViewModel _host;
        /// <summary>
        /// True only while Sync is running. The change handlers check it so that values copied in
        /// from the batch are not written back to the host as if the user had edited them.
        /// </summary>
        private bool _syncing;

        internal BookmarkBatchRowViewModel(CadEditorViewModel host, string rid)
        {
            _host = host;
            Rid = rid;
            // Each command captures the rid string instead of an index, so it keeps acting on the
            // same bookmark line after the rows are reordered. The offset -1 moves the row up and
            // 1 moves it down.
            MoveUpCommand = new RelayCommand(() => host.MoveBookmarkBatchRow(rid, -1));
            MoveDownCommand = new RelayCommand(() => host.MoveBookmarkBatchRow(rid, 1));
            InsertCommand = new RelayCommand(() => host.InsertBookmarkBatchRow(rid));
            DeleteCommand = new RelayCommand(() => host.DeleteBookmarkBatchRow(rid));
        }

        /// <summary>The stable identity (survives Up/Down/Insert/Delete regeneration).</summary>
        public string Rid { get; }

        public IRelayCommand MoveUpCommand { get; }
        public IRelayCommand MoveDownCommand { get; }
        public IRelayCommand InsertCommand { get; }
        public IRelayCommand DeleteCommand { get; }

        /// <summary>
        /// Built from Rid, so automation IDs stay stable across reordering. For example, Rid "a"
        /// gives "Design.Bookmark.Batch.Row.a.Name" for the name field.
        /// </summary>
        public string RowAutomationId => "Design.Bookmark.Batch.Row." + Rid;
        public string NameAutomationId => RowAutomationId + ".Name";
        public string SelectAutomationId => RowAutomationId + ".Select";
        public string StatusAutomationId => RowAutomationId + ".Status";
        public string UpAutomationId => RowAutomationId + ".Up";
        public string DownAutomationId => RowAutomationId + ".Down";
        public string InsertAutomationId => RowAutomationId + ".Insert";
        public string DeleteAutomationId => RowAutomationId + ".Delete";

        public string UpName => CadEditorViewModel.BmkT("Design.Bookmark.Batch.Row.Up");
        public string DownName => CadEditorViewModel.BmkT("Design.Bookmark.Batch.Row.Down");
        public string InsertName => CadEditorViewModel.BmkT("Design.Bookmark.Batch.Row.Insert");
        public string DeleteName => CadEditorViewModel.BmkT("Design.Bookmark.Batch.Row.Delete");
        public string SelectName => CadEditorViewModel.BmkT("Design.Bookmark.Batch.Row.Select");
        public string NameFieldName => CadEditorViewModel.BmkF("Design.Bookmark.Batch.Row.NameField", LineLabel);

        [ObservableProperty]
        private string _lineLabel = "";

        partial void OnLineLabelChanged(string value)
        {
            // NameFieldName is computed from LineLabel, so its change notification has to be
            // raised by hand here.
            OnPropertyChanged(nameof(NameFieldName));
        }

        [ObservableProperty]
        private string _name = "";

        partial void OnNameChanged(string? value)
        {
            // Only the field that changed is sent to the host; the selection argument is null. A
            // null name is sent as an empty string.
            if (!_syncing) _host.SetBookmarkBatchRow(Rid, value ?? "", null);
        }

        [ObservableProperty]
        private bool _isSelected;

        partial void OnIsSelectedChanged(bool value)
        {
            // Mirrors the name handler: the name argument is null and only the selection is sent.
            if (!_syncing) _host.SetBookmarkBatchRow(Rid, null, value);
        }

        [ObservableProperty]
        private string _scalarText = "";

        [ObservableProperty]
        private bool _isOverLimit;

        [ObservableProperty]
        private string _heightText = "";

        [ObservableProperty]
        private string _sizeText = "";

        [ObservableProperty]
        private string _statusText = "";

        [ObservableProperty]
        private bool _isFailed;

        [ObservableProperty]
        private bool _isInsertable;

        [ObservableProperty]
        private bool _isFocused;

        /// <summary>
        /// Pushes the batch's current per-row result + rules into this row.
        /// </summary>
        internal void Sync(BookmarkBatch batch, BookmarkBatchRow row)
        {
            // This must be set before any property assignment below so the handlers skip the host.
            // The finally block clears it even if a step throws.
            _syncing = true;
            try
            {
                // This is null when the batch has no result for this Rid. Height and size then
                // show the localized "None" text.
                BookmarkBatchRowResult? result = batch.Results.GetValueOrDefault(row.Rid);
                int scalars = BookmarkParameterResolver.ScalarLength(row.Name);
                string none = CadEditorViewModel.BmkT("Design.Bookmark.Batch.Row.None");
                LineLabel = BookmarkBatch.LineLabel(row);
                Name = row.Name;
                IsSelected = row.Selected;
                // For a duplicated row, the duplicate message replaces the scalar count. Both
                // forms receive the count and the limit of 32.
                ScalarText = CadEditorViewModel.BmkF(
                    batch.IsDuplicate(row) ? "Design.Bookmark.Batch.Row.Duplicate"
                                           : "Design.Bookmark.Batch.Row.Scalars",
                    scalars,
                    32);
                // The limit is exclusive: 32 scalars is within it, while 33 sets the flag.
                IsOverLimit = scalars > 32;
                HeightText = CadEditorViewModel.BmkF(
                    "Design.Bookmark.Batch.Row.Height",
                    result?.Height is { } h ? BookmarkParameterResolver.R(h, 2) : none);
                // Size is shown only when the envelope has exactly three values. Each value is
                // rounded to one place and they are joined with "×"; any other count shows "None".
                SizeText = CadEditorViewModel.BmkF(
                    "Design.Bookmark.Batch.Row.Size",
                    result?.Envelope is { Count: 3 } e
                        ? BookmarkParameterResolver.R(e[0], 1) + "×"
                          + BookmarkParameterResolver.R(e[1], 1) + "×" + BookmarkParameterResolver.R(e[2], 1)
                        : none);
                StatusText = _host.BookmarkBatchRowStatus(batch, row);
                // Both flags stay false for an unselected row or one with no result. A selected
                // row is either failed or insertable, depending on Ok.
                IsFailed = row.Selected && result is { Ok: false };
                IsInsertable = row.Selected && result is { Ok: true };
                // Focus is tracked by Rid, so it follows the row through reordering.
                IsFocused = batch.Focus == row.Rid;
            }
            finally
            {
                _syncing = false;
            }
        }
    }
}
