/*
 * Lets the user edit one slice's G-code in an AvaloniaEdit document and then apply it to the
 * workspace, restore the original output, save a copy or discard the edits. LoadAsync fills the
 * document through GCodeEditingService, and the view can edit only once it is set. Every slow
 * action goes through RunAsync, which runs one action at a time, ties its cancellation to the
 * object's lifetime and turns expected failures into a notice. Searches, replace-all and layer
 * jumps read a snapshot off the UI thread and compare _revision so that stale results are dropped.
 * The view learns where to move the selection and when to close through SelectionRequested and
 * CloseRequested.
 */
using System.Globalization;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class GCodeEditorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Limit on the document's length in characters after replace-all: 64 × 1024 × 1024 =
    /// 67,108,864.
    /// </summary>
    private const long MaxReplacedLength = 64L * 1024 * 1024;

    private readonly MainWindowViewModel _workspace;
    private readonly SliceResult _source;
    private readonly GCodeEditingService _service = new();
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Token source of the action RunAsync is running, or null when idle, so that Cancel can stop
    /// it.
    /// </summary>
    private CancellationTokenSource? _operation;
    private readonly Localization.IDesktopLocalizationService _texts;
    /// <summary>
    /// Incremented on every text change; background actions capture it and drop their result if it
    /// moved while they ran.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Last offset given to UpdatePosition, clamped to the text; FindNext starts searching here.
    /// </summary>
    private int _caret;

    [ObservableProperty] private TextDocument? _document;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _hasChanges;
    [ObservableProperty] private string _findText = "";
    [ObservableProperty] private string _replaceText = "";
    [ObservableProperty] private string _jumpLine = "1";
    [ObservableProperty] private bool _showDiscardConfirmation;
    [ObservableProperty] private string _notice = "";
    [ObservableProperty] private string _position = "";
    [ObservableProperty] private PpNoticeKind _noticeKind;

    public GCodeEditorViewModel(MainWindowViewModel workspace)
    {
        _workspace = workspace;
        // Throws unless the workspace already holds an editable slice result, so the editor must
        // be created after that result exists.
        _source = workspace.EditableGCodeResult ?? throw new InvalidOperationException("No slice result.");
        _texts = Services.ControlLanguageSubscription.ResolveTexts();
        Notice = _texts["GCode.Editor.Hint"];
    }

    public event Action? CloseRequested;
    public event Action<int, int>? SelectionRequested;

    public string Title => _texts["GCode.Editor.Title"];
    public string FileName => Path.GetFileName(_source.OutputPath);
    public string ModificationText => _texts[HasChanges ? "GCode.Editor.Modified" : "GCode.Editor.Unchanged"];
    public bool CanEdit => Document is not null && !IsBusy;
    public bool CanApply => CanEdit && HasChanges;
    /// <summary>
    /// Restore is offered only when the artifact manifest marks the output as manually edited.
    /// </summary>
    public bool CanRestore => CanEdit && _source.ArtifactManifest?.IsManuallyEdited == true;
    public decimal? JumpLineValue
    {
        // Non-integer text reads as null; the setter writes whole numbers only, so 12.6 becomes
        // "13".
        get => int.TryParse(JumpLine, out var value) ? value : null;
        set => JumpLine = value?.ToString("0", CultureInfo.InvariantCulture) ?? "";
    }

    partial void OnIsBusyChanged(bool value) => NotifyAvailability();

    partial void OnHasChangesChanged(bool value)
    {
        OnPropertyChanged(nameof(ModificationText));
        OnPropertyChanged(nameof(CanApply));
    }

    partial void OnJumpLineChanged(string value) => OnPropertyChanged(nameof(JumpLineValue));

    private void NotifyAvailability()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(CanRestore));
    }

    public async Task LoadAsync()
    {
        await RunAsync(async token =>
        {
            var text = await _service.LoadAsync(_source, token);
            // The TextDocument is built on a worker thread so that a large file does not block the
            // UI.
            var document = await Task.Run(() =>
            {
                var created = new TextDocument(text);
                // Release the owner recorded on the worker thread before handing
                // the document to the UI thread.
                created.SetOwnerThread(null);
                return created;
            }, token);
            // Claim the document for the current (UI) thread.
            document.SetOwnerThread(Thread.CurrentThread);
            Document = document;
            // Subscribes only after loading, so only later edits set HasChanges, not the initial
            // text.
            document.TextChanged += OnTextChanged;
            UpdatePosition(0);
        });
        // CanEdit and the other flags depend on Document, which was set inside RunAsync.
        NotifyAvailability();
    }

    private void OnTextChanged(object? sender, EventArgs e)
    {
        // Every edit lands here, including replace-all and undo, and it also clears a pending
        // discard prompt.
        _revision++;
        HasChanges = true;
        ShowDiscardConfirmation = false;
        NoticeKind = PpNoticeKind.Info;
        Notice = _texts["GCode.Editor.Hint"];
        // Edits can shrink the text below the old caret, so the caret is clamped first.
        UpdatePosition(Math.Min(_caret, Document!.TextLength));
    }

    public void UpdatePosition(int offset)
    {
        if (Document is null) return;
        _caret = Math.Clamp(offset, 0, Document.TextLength);
        var location = Document.GetLocation(_caret);
        Position = _texts.Format("GCode.Editor.Position", location.Line, location.Column, Document.LineCount);
    }

    [RelayCommand]
    private async Task FindNextAsync()
    {
        if (!CanEdit || string.IsNullOrEmpty(FindText)) return;
        // The snapshot and the copied fields keep the worker's search consistent while the UI
        // stays editable.
        var snapshot = Document!.CreateSnapshot();
        var query = FindText;
        var start = _caret;
        var revision = _revision;
        await RunAsync(async token =>
        {
            var found = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                var text = snapshot.Text;
                // Searches from the caret and wraps to the start: with the caret at 50 and the
                // only match at 10, the first IndexOf gives -1 and the second gives 10.
                var index = text.IndexOf(query, start, StringComparison.OrdinalIgnoreCase);
                return index >= 0 ? index : text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            }, token);
            token.ThrowIfCancellationRequested();
            // An edit during the search makes the found offset stale, so nothing is selected.
            if (_revision != revision) return;
            if (found < 0) Notice = _texts["GCode.Editor.NotFound"];
            else
            {
                SelectionRequested?.Invoke(found, query.Length);
                Notice = _texts["GCode.Editor.Hint"];
            }
        });
    }

    public async Task ReplaceSelectionAsync(int start, int length)
    {
        if (!CanEdit || string.IsNullOrEmpty(FindText)) return;
        // Replaces only when the given selection is exactly the search text, ignoring case; either
        // way it then moves on to the next match.
        if (length == FindText.Length && Document!.GetText(start, length).Equals(FindText, StringComparison.OrdinalIgnoreCase))
        {
            Document.Replace(start, length, ReplaceText);
            SelectionRequested?.Invoke(start + ReplaceText.Length, 0);
        }
        await FindNextAsync();
    }

    [RelayCommand]
    private async Task ReplaceAllAsync()
    {
        if (!CanEdit || string.IsNullOrEmpty(FindText)) return;
        var snapshot = Document!.CreateSnapshot();
        var find = FindText;
        var replace = ReplaceText;
        var revision = _revision;
        await RunAsync(async token =>
        {
            var final = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                var source = snapshot.Text;
                var matches = 0;
                // Counts non-overlapping matches to predict the final length before building it,
                // since each match adds replace.Length - find.Length. For a 10,000,000-character
                // text with a 2-character find and a 10-character replacement, the 7,138,609th
                // match exceeds the limit.
                for (var index = 0; (index = source.IndexOf(find, index, StringComparison.OrdinalIgnoreCase)) >= 0; index += find.Length)
                {
                    token.ThrowIfCancellationRequested();
                    matches++;
                    if (source.Length + (long)matches * (replace.Length - find.Length) > MaxReplacedLength)
                        throw new InvalidDataException(_texts["GCode.Editor.TooLarge"]);
                }
                return source.Replace(find, replace, StringComparison.OrdinalIgnoreCase);
            }, token);
            token.ThrowIfCancellationRequested();
            // Replaces the whole text only if nothing was edited meanwhile. The Replace itself
            // fires TextChanged, which marks the document as changed.
            if (_revision == revision) Document!.Replace(0, Document.TextLength, final);
        });
    }

    [RelayCommand]
    private void Undo()
    {
        if (CanEdit) Document!.UndoStack.Undo();
    }

    [RelayCommand]
    private void Redo()
    {
        if (CanEdit) Document!.UndoStack.Redo();
    }

    [RelayCommand]
    private void GoToLine()
    {
        // Line numbers are 1-based and must lie within LineCount; anything else shows an
        // invalid-line notice.
        if (CanEdit && int.TryParse(JumpLine, out var line) && line > 0 && line <= Document!.LineCount)
        {
            var target = Document.GetLineByNumber(line);
            SelectionRequested?.Invoke(target.Offset, 0);
        }
        else
        {
            Notice = _texts["GCode.Editor.InvalidLine"];
        }
    }

    [RelayCommand]
    private async Task GoToLayerAsync(string? target)
    {
        if (!CanEdit) return;
        var snapshot = Document!.CreateSnapshot();
        // "end" asks for the final layer and "first" for layer 1. Otherwise JumpLine is read as a
        // layer number and raised to at least 1, so "0" or unparseable text gives layer 1.
        var requested = target == "end" ? int.MaxValue : int.TryParse(JumpLine, out var value) ? Math.Max(1, value) : 1;
        if (target == "first") requested = 1;
        await RunAsync(async token =>
        {
            var offset = await Task.Run(() => FindLayerOffset(snapshot.Text, requested, token), token);
            if (offset >= 0) SelectionRequested?.Invoke(offset, 0);
            else Notice = _texts["GCode.Editor.NotFound"];
        });
    }

    /// <summary>
    /// Walks the text line by line and counts marker lines (";LAYER_CHANGE", or lines starting with
    /// ";LAYER:"). It returns the start offset of the requested marker's line, so with markers at
    /// 0, 120 and 260, layer 2 gives 120 and layer 5 gives -1.
    /// </summary>
    internal static int FindLayerOffset(string text, int requested, CancellationToken token)
    {
        var cursor = 0;
        var found = 0;
        var lastLayer = -1;
        while (cursor < text.Length)
        {
            token.ThrowIfCancellationRequested();
            var lineEnd = text.IndexOf('\n', cursor);
            if (lineEnd < 0) lineEnd = text.Length;
            // Splitting on '\n' and trimming also removes the '\r' of CRLF lines and any
            // indentation.
            var line = text.AsSpan(cursor, lineEnd - cursor).Trim();
            if (line.Equals(";LAYER_CHANGE", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith(";LAYER:", StringComparison.OrdinalIgnoreCase))
            {
                lastLayer = cursor;
                if (++found == requested) return cursor;
            }
            // Final-layer navigation stops at the first recognized shutdown
            // command after a layer marker.
            if (requested == int.MaxValue && found > 0 &&
                (line.StartsWith("; EXECUTABLE_BLOCK_END", StringComparison.OrdinalIgnoreCase) ||
                 line.StartsWith("; filament end gcode", StringComparison.OrdinalIgnoreCase) ||
                 line.StartsWith("M104 S0", StringComparison.OrdinalIgnoreCase)))
                return cursor;
            // Past the last line, cursor exceeds the length and the loop ends.
            cursor = lineEnd + 1;
        }
        // For the final layer without a shutdown line, it falls back to the last marker, else
        // text.Length - 1; for empty text that is -1, which the caller reports as not found.
        return requested == int.MaxValue ? (lastLayer >= 0 ? lastLayer : text.Length - 1) : -1;
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        if (!CanApply) return;
        var snapshot = Document!.CreateSnapshot();
        await RunAsync(async token =>
        {
            // Reading the snapshot text joins the whole document, so it runs on a worker.
            var edited = await Task.Run(() => snapshot.Text, token);
            await _workspace.ApplyEditedGCodeAsync(_source, edited, token);
            // Reached only if applying succeeded; a failure leaves the editor open with its
            // changes.
            HasChanges = false;
            CloseRequested?.Invoke();
        });
    }

    [RelayCommand]
    private async Task RestoreAsync()
    {
        if (!CanRestore) return;
        await RunAsync(async token =>
        {
            await _workspace.RestoreOriginalGCodeAsync(_source, token);
            HasChanges = false;
            CloseRequested?.Invoke();
        });
    }

    public async Task SaveAsAsync(string path)
    {
        if (!CanEdit) return;
        var snapshot = Document!.CreateSnapshot();
        await RunAsync(async token =>
        {
            var edited = await Task.Run(() => snapshot.Text, token);
            // The heated-bed flag is null when no printer is selected. Saving a copy leaves
            // HasChanges set, because the edits are not applied.
            await _service.SaveAsAsync(_source, edited, path, _workspace.SelectedPrinter?.HasHeatedBed, token);
            Notice = _texts["GCode.Editor.Saved"];
        });
    }

    [RelayCommand]
    private void Cancel()
    {
        // While busy, Cancel stops the running action; with unsaved edits it asks for confirmation
        // first; otherwise it closes.
        if (IsBusy) _operation?.Cancel();
        else if (HasChanges) ShowDiscardConfirmation = true;
        else CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void Discard()
    {
        // Clears the flag so the editor can close; the document text itself is not reverted.
        HasChanges = false;
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void KeepEditing() => ShowDiscardConfirmation = false;

    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        // Only one action at a time: a second call while busy returns at once without running.
        if (IsBusy) return;
        // Linked to _lifetime, so Dispose also cancels whatever is running.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _operation = operation;
        IsBusy = true;
        NoticeKind = PpNoticeKind.Info;
        try { await action(operation.Token); }
        catch (OperationCanceledException) { Notice = _texts["GCode.Editor.Cancelled"]; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
        {
            NoticeKind = PpNoticeKind.Danger;
            Notice = _texts.Format("GCode.Editor.Failed", ex.Message);
            // Takes a line number from the message, after "Line " or the other prefix in the
            // pattern, so the failing line can be highlighted.
            var match = System.Text.RegularExpressions.Regex.Match(
                ex.Message, @"(?:Line |第\s*)(\d+)",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (Document is { } document && match.Success &&
                int.TryParse(match.Groups[1].Value, out var lineNumber) &&
                lineNumber > 0 && lineNumber <= document.LineCount)
            {
                var line = document.GetLineByNumber(lineNumber);
                // Selects that whole line so that the user can see where the failure points.
                SelectionRequested?.Invoke(line.Offset, line.Length);
            }
        }
        finally { _operation = null; IsBusy = false; }
    }

    public void Dispose()
    {
        // Cancels running actions before unhooking the document and releasing the token source.
        _lifetime.Cancel();
        if (Document is not null) Document.TextChanged -= OnTextChanged;
        _lifetime.Dispose();
    }
}
