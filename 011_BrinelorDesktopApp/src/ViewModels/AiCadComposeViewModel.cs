/*
 * This view model drives a compose dialog that starts a new CAD design or modifies an existing
 * project. The design comes either from a text requirement or from up to three uploaded drawing
 * images. OpenAsync resets the dialog and restores the text draft through the service, then looks
 * for an active design that would conflict and reloads saved drawing assets from a JSON draft
 * file. Each upload is first staged as a ".upload" file, renamed to ".uploaded" once it succeeds,
 * and the asset list is rewritten so it survives restarts. GenerateAsync sends a Create command,
 * and every async step captures AccountScope first so results arriving after an account switch are
 * dropped.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.AiCad.Models;
using TorviNia.AiServer.Contracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class AiCadComposeViewModel : ObservableObject
{
    /// <summary>
    /// This cap is shared by picking, resuming and restoring, and CanPickDrawing turns false once
    /// this many assets are held.
    /// </summary>
    public const int MaximumDrawings = 3;
    /// <summary>
    /// The limit is 10 MiB, or 10,485,760 bytes, and a larger image is rejected before anything is
    /// written to disk.
    /// </summary>
    private const int MaximumBytesPerImage = 10 * 1024 * 1024;
    /// <summary>
    /// These are localization keys for sample requirements in new-design mode, and OpenAsync turns
    /// each one into a clickable item.
    /// </summary>
    private static readonly string[] ExampleKeys =
    [
        "Compose.ExNew1", "Compose.ExNew2", "Compose.ExNew3",
    ];
    /// <summary>
    /// This smaller example set is used instead whenever a project id was passed to OpenAsync.
    /// </summary>
    private static readonly string[] ModifyExampleKeys =
    [
        "Compose.ExMod1", "Compose.ExMod2",
    ];
    private readonly IAiCadDesignService _service;
    private readonly AiCadText _t;
    /// <summary>
    /// Holds the assets in display order; Drawings is rebuilt from this list and compose.json
    /// serializes it.
    /// </summary>
    private readonly List<CadDrawingAsset> _assets = [];
    /// <summary>
    /// A non-null value means modify mode, and it also selects which draft key is read and written.
    /// </summary>
    private string? _projectId;
    private string? _projectName;
    /// <summary>
    /// This is set while code assigns Requirement, so OnRequirementChanged does not write that
    /// value back as a draft.
    /// </summary>
    private bool _loading;

    public AiCadComposeViewModel(IAiCadDesignService service, AiCadText text)
    {
        _service = service;
        _t = text;
        // A service change can flip the online or auth state, so the generate gate and its label
        // are raised again.
        service.Changed += (_, _) => RaiseGate();
    }

    [ObservableProperty] private bool _isOpen;
    /// <summary>
    /// Editing the text refreshes the gate and the hint, and OnRequirementChanged persists the text
    /// as a draft.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanGenerate), nameof(DraftHint))] private string _requirement = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanGenerate), nameof(IsTextMode))] private bool _isDrawingMode;
    [ObservableProperty] private bool _isDrawingAvailable;
    /// <summary>
    /// While busy, generation is blocked, and through OnIsBusyChanged so is drawing picking.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanGenerate))] private bool _isBusy;
    [ObservableProperty] private string _drawingStatus = string.Empty;
    [ObservableProperty] private bool _hasResumableUploads;
    [ObservableProperty] private string _notice = string.Empty;
    /// <summary>
    /// This is the id of the design that blocks a new one, and HasConflict follows it.
    /// </summary>
    [ObservableProperty] private string? _conflictDesignId;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConflictText))] private string? _conflictTitle;
    [ObservableProperty] private bool _canEndConflict;
    [ObservableProperty] private bool _isEndConflictConfirming;
    [ObservableProperty] private string _endedText = string.Empty;
    [ObservableProperty] private bool _isBuildSpaceOpen;
    [ObservableProperty] private bool _isPreviewOpen;
    [ObservableProperty] private Bitmap? _previewImage;

    public IReadOnlyList<AiCadActionItem> Examples { get; private set; } = [];
    public ObservableCollection<AiCadDrawingRow> Drawings { get; } = [];
    public event EventHandler<string>? DesignCreated;
    public event EventHandler<string>? ActiveDesignRequested;
    public event EventHandler<string>? ActiveDesignEnded;
    public event EventHandler? LoginRequested;
    public bool IsTextMode => !IsDrawingMode;
    public bool IsModify => _projectId is not null;
    public string Title => _t.T(IsModify ? "Compose.TitleModify" : "Compose.TitleNew");
    public string Placeholder => _t.T(IsModify ? "Compose.PlaceholderModify" : "Compose.PlaceholderNew");
    public string ProjectText => _projectName is null ? string.Empty : _t.F("Design.ModifyOf", _projectName);
    public string DraftHint => _t.T(string.IsNullOrWhiteSpace(Requirement) ? "Compose.HintEmpty" : "Compose.HintDraft");
    public bool CanPickDrawing => !IsBusy && _assets.Count < MaximumDrawings;
    public bool HasConflict => ConflictDesignId is not null;
    public string ConflictText =>
        string.IsNullOrEmpty(ConflictTitle)
            ? _t.T("Compose.ActiveBannerNoTitle")
            : _t.F("Compose.ActiveBanner", ConflictTitle);
    public bool HasEndedText => EndedText.Length > 0;
    public bool HasNotice => Notice.Length > 0;
    public string GenerateText => _t.T(_service.IsOnline ? "Compose.GenerateFirst" : "Compose.PrimaryOffline");
    public string BuildSpaceText => _t.F("Compose.BuildSpace", BuildSpaceLabel(_service.SelectedBuildSpace));
    /// <summary>
    /// Each candidate becomes a menu item whose command stores the choice, closes the menu and
    /// refreshes the label. The last argument is false for the option equal to the current
    /// selection. Items are rebuilt on every read, which is why ToggleBuildSpace raises this
    /// property.
    /// </summary>
    public IReadOnlyList<AiCadActionItem> BuildSpaceOptions =>
        _service.BuildSpaceCandidates.Select(option => new AiCadActionItem(
            _t.Localize(option.Title),
            $"AiCad.BuildSpace.Option.{option.Id}",
            new RelayCommand(() =>
            {
                _service.SelectBuildSpace(option.Value);
                IsBuildSpaceOpen = false;
                OnPropertyChanged(nameof(BuildSpaceText));
            }),
            false,
            !Equals(option.Value, _service.SelectedBuildSpace))).ToArray();

    /// <summary>
    /// In drawing mode at least one asset is needed and the text may be empty, while text mode
    /// needs non-whitespace text. In both modes the service must be online with valid auth and the
    /// model must not be busy.
    /// </summary>
    public bool CanGenerate => (IsDrawingMode ? _assets.Count > 0 : !string.IsNullOrWhiteSpace(Requirement))
        && _service.IsOnline && _service.IsAuthValid && !IsBusy;
    /// <summary>
    /// Drafts are kept per target: "new" for a fresh design and "modify.{id}" for each project.
    /// </summary>
    private string DraftKey => _projectId is null ? "new" : $"modify.{_projectId}";
    private string DrawingDraftPath => Path.Combine(_service.DrawingDraftDirectory, "compose.json");

    /// <summary>
    /// The project id must be set before DraftKey is read, and _loading keeps the restored text
    /// from being re-saved. RaiseAll refreshes every binding, including Title and Placeholder,
    /// because _projectId is not observable. The conflict check and the drawing restore run after
    /// that.
    /// </summary>
    public async Task OpenAsync(string? projectId = null, string? projectName = null, CancellationToken token = default)
    {
        _projectId = projectId;
        _projectName = projectName;
        _loading = true;
        Requirement = _service.GetDraft(DraftKey);
        _loading = false;
        Notice = string.Empty;
        DrawingStatus = string.Empty;
        EndedText = string.Empty;
        ConflictDesignId = null;
        ConflictTitle = null;
        CanEndConflict = false;
        IsEndConflictConfirming = false;
        // Indices 0..n-1 form stable automation ids, and clicking an example replaces Requirement,
        // which also saves it as the draft.
        Examples = (IsModify ? ModifyExampleKeys : ExampleKeys).Select((key, i) =>
        {
            var example = _t.T(key);
            return new AiCadActionItem(example, $"AiCad.Compose.Example.{i}", new RelayCommand(() => Requirement = example), false, true);
        }).ToArray();
        IsOpen = true;
        RaiseAll();
        await LoadActiveDesignAsync(token);
        await LoadDrawingsAsync(token);
    }

    private async Task LoadActiveDesignAsync(CancellationToken token)
    {
        // The captured owner lets the method ignore a result that arrives after an account switch
        // or after the dialog closed.
        var owner = _service.AccountScope;
        AiCadDesignSummary? summary;
        try { summary = await _service.ActiveSummaryAsync(token); }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException or InvalidDataException or OperationCanceledException)
        {
            // On failure it falls back to the service's locally known active design id, and the
            // title and the end option stay cleared.
            if (owner == _service.AccountScope && IsOpen) ConflictDesignId = _service.ActiveDesignId;
            return;
        }
        if (owner != _service.AccountScope || !IsOpen) return;
        ConflictDesignId = summary?.DesignId;
        ConflictTitle = summary?.Title;
        // Ending is offered only when the stage rules allow it for the summary's stage.
        CanEndConflict = summary is not null && AiCadStageRules.CanOfferEndDesign(summary.Stage, true);
    }

    private async Task LoadDrawingsAsync(CancellationToken token)
    {
        // Clearing first means no assets from a previous session are shown, and drawing mode stays
        // off when offline or signed out.
        _assets.Clear();
        Drawings.Clear();
        IsDrawingAvailable = false;
        IsDrawingMode = false;
        if (!_service.IsOnline || !_service.IsAuthValid) return;
        try
        {
            IsDrawingAvailable = await _service.DrawingEnabledAsync(token);
            if (!File.Exists(DrawingDraftPath)) return;
            // A null deserialization result becomes an empty list, and entries beyond the cap are
            // ignored. Each remaining entry is resolved through the service before it is shown.
            var saved = System.Text.Json.JsonSerializer.Deserialize<List<CadDrawingAsset>>(await File.ReadAllTextAsync(DrawingDraftPath, token)) ?? [];
            foreach (var asset in saved.Take(MaximumDrawings))
            {
                _assets.Add(await _service.ResolveDrawingAsync(asset, token));
            }
            // Restoring any drawing switches the dialog into drawing mode.
            IsDrawingMode = _assets.Count > 0;
            RenderDrawings();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException or InvalidOperationException or OperationCanceledException or System.Text.Json.JsonException)
        {
            DrawingStatus = _t.T("Drawing.ResumeFailed");
        }
    }

    /// <summary>
    /// Drawing mode is entered only when the mode string is "drawing" and the server enabled
    /// drawings; any other value returns to text mode.
    /// </summary>
    [RelayCommand]
    private void SetMode(string mode) => IsDrawingMode = mode == "drawing" && IsDrawingAvailable;

    /// <summary>
    /// The checks run in order: count limit, then size, then format. Each failure sets a status and
    /// returns false before any file is written.
    /// </summary>
    public async Task<bool> AddDrawingAsync(string fileName, byte[] bytes, CancellationToken token = default)
    {
        if (_assets.Count >= MaximumDrawings) { DrawingStatus = _t.F("Drawing.Limit", MaximumDrawings); return false; }
        if (bytes.Length > MaximumBytesPerImage) { DrawingStatus = _t.T("Drawing.TooLarge"); return false; }
        if (!IsSupportedImage(fileName, bytes)) { DrawingStatus = _t.T("Drawing.Unsupported"); return false; }
        var owner = _service.AccountScope;
        IsBusy = true;
        DrawingStatus = _t.T("Drawing.Uploading");
        OnPropertyChanged(nameof(CanPickDrawing));
        var id = Guid.NewGuid();
        // The bytes are staged under a fresh GUID name before uploading, so a failed upload leaves
        // a file that ResumeUploadsAsync can retry with the same id.
        var pending = Path.Combine(_service.DrawingDraftDirectory, id + ".upload");
        try
        {
            Directory.CreateDirectory(_service.DrawingDraftDirectory);
            await File.WriteAllBytesAsync(pending, bytes, token);
            var asset = await _service.UploadDrawingAsync(id, bytes, token);
            // If the account switched during the upload, the asset is discarded and the staged
            // file keeps its ".upload" name.
            if (owner != _service.AccountScope) return false;
            _assets.Add(asset);
            // Renaming marks the staged file as done so resume no longer picks it up, and true
            // overwrites any existing target.
            File.Move(pending, pending + ".uploaded", true);
            await SaveDrawingDraftAsync(token);
            IsDrawingMode = true;
            // The status shows the server's expiry in local time, for example "03-14 09:05".
            DrawingStatus = _t.F("Drawing.Uploaded", asset.ExpiresAt.ToLocalTime().ToString("MM-dd HH:mm", CultureInfo.InvariantCulture));
            RenderDrawings();
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException or InvalidOperationException or OperationCanceledException)
        {
            DrawingStatus = _t.T("Drawing.UploadFailed");
            // The resume option is offered only if the staged file was written before the failure.
            HasResumableUploads = File.Exists(pending);
            return false;
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanPickDrawing));
        }
    }

    /// <summary>
    /// Retries each staged ".upload" file until the cap is reached, reusing the GUID in the file
    /// name as the upload id. Files whose names are not GUIDs are skipped, and no cancellation
    /// token is honored.
    /// </summary>
    [RelayCommand]
    private async Task ResumeUploadsAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        var owner = _service.AccountScope;
        try
        {
            foreach (var path in Directory.EnumerateFiles(_service.DrawingDraftDirectory, "*.upload").ToArray())
            {
                // Once the cap is reached the loop stops, and the remaining files stay in place
                // for a later resume.
                if (_assets.Count >= MaximumDrawings) break;
                if (!Guid.TryParse(Path.GetFileNameWithoutExtension(path), out var id)) continue;
                var bytes = await File.ReadAllBytesAsync(path);
                var asset = await _service.UploadDrawingAsync(id, bytes, CancellationToken.None);
                if (owner != _service.AccountScope) return;
                // Deduplicating by asset id keeps a re-upload that returns an existing asset from
                // appearing twice.
                if (_assets.All(a => a.Id != asset.Id)) _assets.Add(asset);
                // The draft is saved before the rename, so a crash between the two leaves a file
                // that is retried and deduplicated on the next resume.
                await SaveDrawingDraftAsync(CancellationToken.None);
                File.Move(path, path + ".uploaded", true);
            }
            // Leftover staged files are counted again to decide whether resume stays on offer.
            HasResumableUploads = Directory.EnumerateFiles(_service.DrawingDraftDirectory, "*.upload").Any();
            DrawingStatus = _t.T("Drawing.Resumed");
            RenderDrawings();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException or InvalidOperationException or OperationCanceledException)
        {
            DrawingStatus = _t.T("Drawing.ResumeFailed");
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanPickDrawing));
        }
    }

    /// <summary>
    /// The extension must agree with the leading bytes. A PNG needs at least 8 bytes with the first
    /// four matching its signature, and a JPEG needs its first three bytes to match. For example,
    /// "scan.JPG" holding PNG bytes is rejected, and any other extension is always rejected.
    /// </summary>
    private static bool IsSupportedImage(string fileName, byte[] bytes)
    {
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        var png = bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47;
        var jpeg = bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        return extension switch
        {
            ".png" => png,
            ".jpg" or ".jpeg" => jpeg,
            _ => false,
        };
    }

    /// <summary>
    /// Overwrites compose.json with the whole current asset list, in the same format that
    /// LoadDrawingsAsync reads.
    /// </summary>
    private Task SaveDrawingDraftAsync(CancellationToken token) => File.WriteAllTextAsync(
        DrawingDraftPath,
        System.Text.Json.JsonSerializer.Serialize(_assets),
        token);

    /// <summary>
    /// Rebuilds all rows from _assets, giving each a 1-based label, a cached image path keyed by
    /// hash, a remove command and a preview command.
    /// </summary>
    private void RenderDrawings()
    {
        Drawings.Clear();
        for (var i = 0; i < _assets.Count; i++)
        {
            var asset = _assets[i];
            var cache = Path.Combine(_service.DrawingDraftDirectory, asset.ImageHash + ".png");
            Drawings.Add(new AiCadDrawingRow(
                asset, i,
                _t.F("Drawing.ImageMeta", i + 1, asset.Width, asset.Height),
                cache,
                new AsyncRelayCommand(async () =>
                {
                    // Removing persists and re-renders, which also raises the gate, so deleting
                    // the last drawing disables generation in drawing mode.
                    _assets.Remove(asset);
                    await SaveDrawingDraftAsync(CancellationToken.None);
                    RenderDrawings();
                }),
                new RelayCommand(() =>
                {
                    // The row is looked up afresh because Drawings is rebuilt after every change.
                    PreviewImage = Drawings.FirstOrDefault(r => r.Asset == asset)?.Image;
                    IsPreviewOpen = true;
                })));
        }
        RaiseGate();
        OnPropertyChanged(nameof(CanPickDrawing));
    }

    [RelayCommand]
    private async Task GenerateAsync()
    {
        // A signed-out user is sent to login before any other check runs.
        if (!_service.IsAuthValid) { LoginRequested?.Invoke(this, EventArgs.Empty); return; }
        if (!CanGenerate) return;
        // When the service already knows an active design, the id is recorded as a conflict and a
        // notice is shown instead of sending.
        if (_service.ActiveDesignId is { } conflict) { ConflictDesignId = conflict; Notice = _t.T("Compose.ActiveConflict"); return; }
        IsBusy = true;
        Notice = string.Empty;
        var owner = _service.AccountScope;
        try
        {
            var text = Requirement.Trim();
            var drawing = IsDrawingMode;
            // A drawing-only request with no text gets a fixed default instruction, so the command
            // always carries text.
            if (drawing && text.Length == 0)
                text = "请按所附带尺寸的单零件图纸建模；关键尺寸不清楚时先问我。";
            // Asset ids are sent as "D"-format GUID strings in drawing mode and as null in text
            // mode. CancellationToken.None keeps closing the dialog from aborting the send.
            var receipt = await _service.SendAsync(AiCadCommandType.Create, null, new(
                Text: text,
                ProjectId: _projectId,
                ProjectName: _projectName,
                DrawingAssets: drawing ? _assets.Select(a => a.Id.ToString("D")).ToArray() : null), CancellationToken.None);
            if (owner != _service.AccountScope) return;
            // On acceptance the text draft is cleared, both in the store and in the field, with
            // _loading set so it is not re-saved. The drawing draft is cleared too if it was used,
            // then the dialog closes and announces the new design.
            if (receipt?.Accepted is true && receipt.DesignId is { } designId)
            {
                _service.SetDraft(DraftKey, string.Empty);
                _loading = true; Requirement = string.Empty; _loading = false;
                if (drawing)
                {
                    _assets.Clear();
                    await SaveDrawingDraftAsync(CancellationToken.None);
                    RenderDrawings();
                }
                IsOpen = false;
                DesignCreated?.Invoke(this, designId);
                return;
            }
            // On rejection, a returned design id is treated as the conflicting design, and the
            // reason is localized into the notice.
            if (receipt.DesignId is { } id) ConflictDesignId = id;
            Notice = _t.Reject(receipt.RejectReason);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException or InvalidDataException)
        {
            Notice = _t.Error(ex, "Error.Generic");
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void OpenActiveDesign()
    {
        if (ConflictDesignId is not { } id) return;
        IsOpen = false;
        ActiveDesignRequested?.Invoke(this, id);
    }

    [RelayCommand]
    private void RequestEndActive()
    {
        // This is the first step of a two-step confirmation, and ConfirmEndActiveAsync does the
        // actual ending.
        if (ConflictDesignId is null || !CanEndConflict || IsBusy) return;
        IsEndConflictConfirming = true;
    }

    [RelayCommand]
    private void CancelEndActive() => IsEndConflictConfirming = false;

    [RelayCommand]
    private async Task ConfirmEndActiveAsync()
    {
        if (ConflictDesignId is not { } id || !CanEndConflict || IsBusy) return;
        var owner = _service.AccountScope;
        IsBusy = true;
        Notice = string.Empty;
        try
        {
            await _service.EndDesignAsync(id, CancellationToken.None);
            // The UI is left alone if the account switched or the conflict now points at a
            // different design.
            if (owner != _service.AccountScope || ConflictDesignId != id) return;
            ConflictDesignId = null;
            ConflictTitle = null;
            CanEndConflict = false;
            IsEndConflictConfirming = false;
            EndedText = _t.T("Compose.ActiveEnded");
            ActiveDesignEnded?.Invoke(this, id);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException or InvalidDataException or OperationCanceledException)
        {
            // Failures are reported only to the same account, and the confirmation closes so the
            // user can ask again.
            if (owner == _service.AccountScope)
            {
                IsEndConflictConfirming = false;
                Notice = _t.T("End.Failed");
            }
        }
        finally { IsBusy = false; }
    }

    [RelayCommand] private void Close() => IsOpen = false;
    [RelayCommand]
    private void ToggleBuildSpace()
    {
        IsBuildSpaceOpen = !IsBuildSpaceOpen;
        OnPropertyChanged(nameof(BuildSpaceOptions));
    }

    /// <summary>
    /// A known candidate shows its localized title, and null shows the follow label. A custom space
    /// shows whole-millimeter dimensions, for example "220 × 220 × 250 mm".
    /// </summary>
    private string BuildSpaceLabel(CadBuildSpace? space)
    {
        var option = _service.BuildSpaceCandidates.FirstOrDefault(o => Equals(o.Value, space));
        if (option is null)
            return space is null
                ? _t.T("BuildSpace.Follow")
                : $"{space.Width:0} × {space.Depth:0} × {space.Height:0} mm";
        return _t.Localize(option.Title);
    }

    /// <summary>
    /// An account change affects only the auth part of the gate, so only the gate is raised again.
    /// </summary>
    public void NotifyAccountChanged() => RaiseGate();
    private void RaiseGate()
    {
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(GenerateText));
    }

    private void RaiseAll()
    {
        // An empty property name signals that every property changed, which refreshes computed
        // ones such as Title and IsModify.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Every user edit is saved right away under the current draft key.
    /// </summary>
    partial void OnRequirementChanged(string value)
    {
        if (!_loading) _service.SetDraft(DraftKey, value);
    }

    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanPickDrawing));

    partial void OnNoticeChanged(string value) => OnPropertyChanged(nameof(HasNotice));

    partial void OnConflictDesignIdChanged(string? value) => OnPropertyChanged(nameof(HasConflict));

    partial void OnEndedTextChanged(string value) => OnPropertyChanged(nameof(HasEndedText));
}
