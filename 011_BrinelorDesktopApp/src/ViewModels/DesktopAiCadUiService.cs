/*
 * Adapts the desktop AI CAD session, unified workspace, design library and local project store to
 * the design and library service interfaces that the view models use. Most members forward each
 * call unchanged to one of these objects. A few add logic of their own: EntryBlock works out why
 * the AI CAD entry is blocked, ResolveDrawingAsync checks a saved drawing locally, and
 * StorageAsync turns a missing storage reading into an error. RestoreFileAsync chooses between two
 * restore paths, and DeleteFileAsync marks the library for refresh. isAccountMode is called on
 * every EntryBlock read, so the result follows the current mode.
 */
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.AiCad.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed class DesktopAiCadUiService(
    IDesktopAiCadHost host,
    DesktopAiCadSession session,
    AiCadUnifiedWorkspace workspace,
    AiCadDesignLibrary library,
    AiCadProjectStore projects,
    Accounts.IDesktopAccountSession account,
    Func<bool> isAccountMode) : IAiCadDesignService, IAiCadLibraryService
{
    /// <summary>
    /// Read from the host on each access; callers compare it before and after awaits to notice an
    /// account switch.
    /// </summary>
    public string AccountScope => host.CurrentAccountScope;
    /// <summary>
    /// Order of checks: a disabled workspace gives Disabled, non-account mode gives LocalMode, and
    /// account mode gives None only when the account snapshot is authenticated and the session's
    /// auth is valid, otherwise SignedOut.
    /// </summary>
    public AiCadEntryBlock EntryBlock => workspace.Enabled
        ? (isAccountMode()
            ? account.Snapshot.IsAuthenticated && session.IsAuthValid
                ? AiCadEntryBlock.None
                : AiCadEntryBlock.SignedOut
            : AiCadEntryBlock.LocalMode)
        : AiCadEntryBlock.Disabled;
    public bool IsOnline => session.IsOnline;
    public bool IsAuthValid => session.IsAuthValid;
    public string ActiveDesignId => session.ActiveDesignId;
    /// <summary>
    /// Handlers are attached directly to the session, so the session holds the subscribers and
    /// removal needs the same delegate instance.
    /// </summary>
    public event EventHandler Changed { add => session.Changed += value; remove => session.Changed -= value; }
    public event EventHandler AuthPromptRequested
    {
        add => session.AuthPromptRequested += value;
        remove => session.AuthPromptRequested -= value;
    }
    public Task<AiCadDesignView> ReadAsync(string designId, CancellationToken token) =>
        session.ReadAsync(designId, token);
    public Task<AiCadCommandReceipt> SendAsync(
        AiCadCommandType type,
        string designId,
        AiCadCommandPayload payload,
        CancellationToken token) => session.SendAsync(type, designId, payload, token);
    /// <summary>
    /// Resend and candidate reads go to the workspace, not to the session like the neighbouring
    /// calls.
    /// </summary>
    public Task ResendAsync(string designId, CancellationToken token) =>
        workspace.ResendAsync(designId, token);
    public Task<AiCadQuotaReading> QuotaAsync(string designId, CancellationToken token) =>
        session.QuotaAsync(designId, token);
    public Task ObserveAsync(
        string designId,
        Func<CancellationToken, Task> changed,
        CancellationToken token) => session.ObserveAsync(designId, changed, token);
    public Task EndDesignAsync(string designId, CancellationToken token) =>
        session.EndDesignAsync(designId, token);
    public Task<TorviNia.Core.Models.CadProjectSnapshot> CandidateAsync(
        string designId,
        int version,
        CancellationToken token) => workspace.CandidateAsync(designId, version, token);
    public IReadOnlyList<AiCadOutboxItem> OutboxFor(string designId) => session.OutboxFor(designId);
    public string? GetDraft(string key) => session.GetDraft(key);
    public void SetDraft(string key, string value) => session.SetDraft(key, value);
    public bool IsGuideRead => session.IsGuideRead;
    public void MarkGuideRead() => session.MarkGuideRead();
    public TorviNia.AiServer.Contracts.CadBuildSpace SelectedBuildSpace => session.SelectedBuildSpace;
    public IReadOnlyList<DesktopAiCadBuildSpaceOption> BuildSpaceCandidates =>
        session.BuildSpaceCandidates;
    public void SelectBuildSpace(TorviNia.AiServer.Contracts.CadBuildSpace space) =>
        session.SelectBuildSpace(space);
    public Task<AiCadDesignSummary?> ActiveSummaryAsync(CancellationToken token) =>
        session.ActiveSummaryAsync(token);
    public Task<bool> DrawingEnabledAsync(CancellationToken token) =>
        session.DrawingEnabledAsync(token);
    public Task<TorviNia.AiServer.Contracts.CadDrawingAsset> UploadDrawingAsync(
        Guid id,
        byte[] bytes,
        CancellationToken token) => session.UploadDrawingAsync(id, bytes, token);
    public string DrawingDraftDirectory => session.DrawingDraftDirectory;
    /// <summary>
    /// A drawing saved in the compose draft is reused only while the server still holds it (not
    /// past ExpiresAt) and its uploaded image is still cached under the image hash.
    /// </summary>
    public Task<TorviNia.AiServer.Contracts.CadDrawingAsset> ResolveDrawingAsync(
        TorviNia.AiServer.Contracts.CadDrawingAsset asset,
        CancellationToken token)
    {
        // The method is not async, so this and the checks below throw at the call itself instead
        // of returning a faulted task.
        token.ThrowIfCancellationRequested();
        // An asset whose ExpiresAt equals the current time already counts as expired.
        if (asset.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new InvalidDataException("DRAWING_EXPIRED");
        // Only the presence of the draft directory's ImageHash + ".png" file is checked, not its
        // contents.
        if (!File.Exists(Path.Combine(DrawingDraftDirectory, asset.ImageHash + ".png")))
            throw new FileNotFoundException("DRAWING_IMAGE_MISSING", asset.ImageHash + ".png");
        // A drawing that passes is returned unchanged without contacting the server.
        return Task.FromResult(asset);
    }
    public IReadOnlyList<AiCadLibraryEntry> Entries(string search, bool hidden) =>
        library.Entries(search, hidden);
    public string? Next => library.Next;
    /// <summary>
    /// The arguments are reordered to match the library's signature, which takes the token second.
    /// </summary>
    public Task ReadAsync(
        bool reset,
        string search,
        bool hidden,
        bool preserveLoaded,
        CancellationToken token) => library.ReadAsync(reset, token, search, hidden, preserveLoaded);
    public Task<TorviNia.AiServer.Contracts.CadDesignLibraryAssociation> ResolveAsync(
        AiCadLibraryEntry entry,
        CancellationToken token) => library.ResolveAsync(entry, token);
    public async Task<TorviNia.AiServer.Contracts.CadDesignStorage> StorageAsync(CancellationToken token)
    {
        // The library stores the reading in Storage rather than returning it, so a null Storage
        // after the read becomes STORAGE_UNAVAILABLE.
        await library.ReadStorageAsync(token);
        return library.Storage ?? throw new InvalidOperationException("STORAGE_UNAVAILABLE");
    }
    public Task DeleteCloudAsync(TorviNia.AiServer.Contracts.CadDesignLibraryItem item, CancellationToken token) =>
        library.DeleteCloudAsync(item, token);
    public Task EditAsync(
        AiCadLibraryEntry entry,
        string title,
        bool? hidden,
        CancellationToken token) => library.EditAsync(entry, title, hidden, token);
    public Task<byte[]> ThumbnailAsync(AiCadLibraryEntry entry, CancellationToken token) =>
        library.ThumbnailAsync(entry, token);
    public Task<TorviNia.AiServer.Contracts.CadUnifiedTaskSummary[]> HistoryAsync(
        string libraryId,
        Guid? before,
        CancellationToken token) => workspace.LibraryHistoryAsync(libraryId, before, token);
    public Task<string> OpenTaskAsync(
        TorviNia.AiServer.Contracts.CadDesignLibraryItem item,
        CancellationToken token) => workspace.OpenLibraryTaskAsync(item, token);
    public Task<AiCadCloudFilePage> FileHistoryAsync(
        Guid projectId,
        Guid? before,
        CancellationToken token) => workspace.FileHistoryAsync(projectId, before, token);
    /// <summary>
    /// true uses the workspace's RestoreFileAsync; false, which the cloud files panel passes, uses
    /// RestoreHistoricalFileAsync.
    /// </summary>
    public Task<AiCadLocalProject> RestoreFileAsync(
        Guid projectId,
        Guid fileId,
        bool accepted,
        CancellationToken token) => accepted
            ? workspace.RestoreFileAsync(projectId, fileId, token)
            : workspace.RestoreHistoricalFileAsync(projectId, fileId, token);
    public async Task DeleteFileAsync(Guid projectId, Guid fileId, CancellationToken token)
    {
        await workspace.DeleteLibraryFileAsync(projectId, fileId, token);
        // Set only after the delete completes without throwing, so a failed delete leaves the
        // library's refresh flag unchanged.
        library.RefreshRequired = true;
    }
    public Task<TorviNia.Core.Models.CadProjectSnapshot> ReadLocalAsync(
        AiCadLocalProject project,
        CancellationToken token) => projects.ReadSnapshotAsync(project, token);
    /// <summary>
    /// The entry builds its status text with the host passed in.
    /// </summary>
    public string StatusText(AiCadLibraryEntry entry) => entry.StatusText(host);
}
