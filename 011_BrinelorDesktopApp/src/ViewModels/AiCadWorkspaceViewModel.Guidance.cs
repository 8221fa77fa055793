/*
 * Coordinates the AI CAD workspace by building the design, compose, library, history and
 * cloud-file view models and wiring their events, so that a request raised in one panel opens
 * another. Every entry point checks the service's entry block first and raises LoginRequested
 * instead of proceeding when the workspace is blocked. Service change notifications pass through
 * Design's dispatcher to NotifyAccountChanged, which closes panels when the account scope differs
 * from the cached owner. Dock visibility and host-window activation decide when the active design
 * is fetched and when design observation runs, and the guide opens automatically until the service
 * reports it read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiServer.Contracts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.AiCad.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class AiCadWorkspaceViewModel : ObservableObject
{
    private readonly IAiCadDesignService _service;
    private readonly AiCadText _t;
    /// <summary>
    /// Account scope seen at the last NotifyAccountChanged; a difference from the service's current
    /// scope counts as an account switch.
    /// </summary>
    private string _owner;
    /// <summary>
    /// CanUse as of the last NotifyAccountChanged, so OnAccountStateChangedAsync can detect a
    /// change from blocked to usable.
    /// </summary>
    private bool _wasUsable;
    /// <summary>
    /// Starts true, so designs opened before any SetWindowActive call keep observing.
    /// </summary>
    private bool _windowActive = true;
    /// <summary>
    /// GuideSections builds keys Guide.S1 through Guide.S10 from this count.
    /// </summary>
    private const int GuideSectionCount = 10;
    [ObservableProperty]
    private bool _isGuideOpen;

    public AiCadWorkspaceViewModel(IAiCadDesignService service, IAiCadLibraryService library,
        IAiCadEditorTarget editor, AiCadText text)
    {
        _service = service;
        _t = text;
        // Seeding owner and usability here means the first NotifyAccountChanged resets panels only
        // on a real scope change.
        _owner = service.AccountScope;
        _wasUsable = CanUse;
        EditorTarget = editor;
        Design = new AiCadDesignViewModel(service, editor, text);
        Compose = new AiCadComposeViewModel(service, text);
        Library = new AiCadLibraryViewModel(library, editor, text);
        History = new AiCadHistoryViewModel(library, text);
        Files = new AiCadCloudFilesViewModel(library, editor, text);
        // Child-panel events start the async opens without awaiting them.
        Design.ComposeRequested += (_, projectId) => { _ = OpenComposeAsync(projectId); };
        Compose.DesignCreated += (_, id) => { _ = OpenCreatedDesignAsync(id); };
        Compose.ActiveDesignRequested += (_, id) => { _ = OpenDesignAsync(id); };
        Compose.LoginRequested += (_, _) => LoginRequested?.Invoke(this, EventArgs.Empty);
        Compose.ActiveDesignEnded += (_, id) =>
        {
            if (Design.DesignId == id) { _ = Design.RefreshAsync(CancellationToken.None); }
        };
        Library.DesignOpenRequested += (_, id) => { _ = OpenDesignAsync(id); };
        Library.HistoryRequested += (_, item) => { _ = History.OpenAsync(item); };
        Library.VersionsRequested += (_, project) => { _ = Files.OpenAsync(project); };
        History.DesignOpenRequested += (_, id) => { _ = OpenDesignAsync(id); };
        // Service notifications go through Design's dispatcher before touching bindable state or
        // raising LoginRequested.
        service.Changed += (_, _) => Design.Dispatch.Invoke(new Action(NotifyAccountChanged));
        service.AuthPromptRequested += (_, _) =>
            Design.Dispatch.Invoke(new Action(() => LoginRequested?.Invoke(this, EventArgs.Empty)));
    }

    public IAiCadEditorTarget EditorTarget { get; }
    public AiCadDesignViewModel Design { get; }
    public AiCadComposeViewModel Compose { get; }
    public AiCadLibraryViewModel Library { get; }
    public AiCadHistoryViewModel History { get; }
    public AiCadCloudFilesViewModel Files { get; }

    public event EventHandler? LoginRequested;
    public event EventHandler? DockRequested;

    public bool CanUse => _service.EntryBlock == AiCadEntryBlock.None;

    public string EntryBlockText => _service.EntryBlock switch
    {
        AiCadEntryBlock.Disabled => _t.T("Entry.Disabled"),
        AiCadEntryBlock.LocalMode => _t.T("Entry.LocalMode"),
        AiCadEntryBlock.SignedOut => _t.T("Entry.SignedOut"),
        _ => string.Empty,
    };

    public bool CanSignIn => _service.EntryBlock is AiCadEntryBlock.LocalMode or AiCadEntryBlock.SignedOut;

    public string EntrySubtitle => !CanUse ? EntryBlockText : _t.T("Home.AiSub");

    /// <summary>
    /// A new array with freshly looked-up texts is built on every read; for i = 3 the keys are
    /// Guide.S3.Title and Guide.S3.Body and the id is AiCad.Guide.Section.3.
    /// </summary>
    public IReadOnlyList<AiCadGuideSection> GuideSections =>
        Enumerable.Range(1, GuideSectionCount)
            .Select(i => new AiCadGuideSection(_t.T($"Guide.S{i}.Title"), _t.T($"Guide.S{i}.Body"),
                "AiCad.Guide.Section." + i))
            .ToArray();

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private Task OpenComposeAsync(string? projectId)
    {
        // A blocked workspace turns the request into a sign-in prompt and leaves compose closed.
        if (!CanUse) { LoginRequested?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
        EnsureGuide();
        return Compose.OpenAsync(projectId);
    }
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private Task OpenLibraryAsync()
    {
        if (!CanUse) { LoginRequested?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
        return Library.OpenAsync();
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void OpenGuide() => IsGuideOpen = true;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void CloseGuide() { IsGuideOpen = false; if (CanUse) _service.MarkGuideRead(); }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void SignIn() => LoginRequested?.Invoke(this, EventArgs.Empty);
    public async Task OpenDesignAsync(string designId)
    {
        // The dock is requested before loading, so the design appears in the docked view.
        DockRequested?.Invoke(this, EventArgs.Empty);
        await Design.OpenAsync(designId);
        // A design opened while the host window is inactive is kept from polling until
        // SetWindowActive(true).
        if (!_windowActive) Design.StopObservation();
    }

    private async Task OpenCreatedDesignAsync(string designId)
    {
        await OpenDesignAsync(designId);
        // I/O, HTTP, invalid-state or cancellation failures of the summary fetch end the method
        // quietly, and the opened design stays open.
        try { await _service.ActiveSummaryAsync(CancellationToken.None); }
        catch (Exception ex) when (ex is IOException or HttpRequestException
            or InvalidOperationException or OperationCanceledException) { return; }
        // If nothing else has moved the viewer in the meantime, it now reflects the
        // real state rather than the pre-takeover loading gate.
        if (Design.DesignId == designId) Design.NotifyActiveDesignChanged();
    }
    public async Task OnDockShownAsync()
    {
        Design.SetDockShown(true);
        NotifyAccountChanged();
        if (!CanUse) return;
        EnsureGuide();
        // An already open design is kept; the service's active design is fetched only when none is
        // open.
        if (Design.DesignId is not null) return;
        try
        {
            var active = await _service.ActiveSummaryAsync(CancellationToken.None);
            // Rechecked after the await because another open may have happened while the summary
            // was loading.
            if (active is not null && Design.DesignId is null)
            {
                await OpenDesignAsync(active.DesignId);
            }
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException
            or InvalidOperationException or OperationCanceledException) { }
    }

    public void OnDockHidden() => Design.SetDockShown(false);

    /// <summary>Pause design polling while the host window is deactivated.</summary>
    public void SetWindowActive(bool active)
    {
        // Repeated calls with the same state do nothing, so observation is not started or stopped
        // twice.
        if (_windowActive == active) { return; }
        _windowActive = active;
        if (active) { Design.StartObservation(); }
        else { Design.StopObservation(); }
    }

    public Task OnAccountStateChangedAsync(bool dockShown)
    {
        // Captured before NotifyAccountChanged overwrites _owner and _wasUsable.
        var formerOwner = _owner;
        var formerUsable = _wasUsable;
        Design.NotifyAccountChanged();
        Compose.NotifyAccountChanged();
        NotifyAccountChanged();
        // For example, a switch from usable account A to usable account B with the dock shown
        // gives formerOwner A ≠ B, so the dock flow runs again for B; the same account staying
        // usable returns a completed task.
        return dockShown && CanUse && (!formerUsable || formerOwner != _owner)
            ? OnDockShownAsync()
            : Task.CompletedTask;
    }

    public void NotifyAccountChanged()
    {
        // An account switch closes compose, library, history, files and the guide, and lets the
        // library check the new account.
        if (_owner != _service.AccountScope)
        {
            _owner = _service.AccountScope;
            Compose.IsOpen = false;
            Library.CheckAccount();
            Library.IsOpen = History.IsOpen = Files.IsOpen = false;
            IsGuideOpen = false;
        }
        // The bindings are refreshed on every call, because the entry block can change without a
        // scope change.
        _wasUsable = CanUse;
        OnPropertyChanged(nameof(CanUse));
        OnPropertyChanged(nameof(EntryBlockText));
        OnPropertyChanged(nameof(CanSignIn));
        OnPropertyChanged(nameof(EntrySubtitle));
    }

    /// <summary>
    /// Only opens the guide and never closes it.
    /// </summary>
    private void EnsureGuide() { if (!_service.IsGuideRead) IsGuideOpen = true; }
}
