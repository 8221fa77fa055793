/*
 * Gives the desktop UI one entry point for AI CAD. Design reads, commands, quotas, observation,
 * drawings and listing are forwarded to the unified workspace, while guide state, drafts and the
 * build-space choice are kept per account in host preferences. Those keys include the current
 * account scope, so switching accounts switches which guide flag, drafts and build space are read.
 * Authentication-required events from both the workspace and the host go to one handler, which may
 * raise AuthPromptRequested and then Changed. Changed is also raised after a build-space selection
 * and by NotifyChanged, so the UI can refresh.
 */
using System.Net.NetworkInformation;
using Brinelor.Desktop.AiCad.Models;

namespace Brinelor.Desktop.AiCad;

/// <summary>未完成命令</summary>
public sealed record AiCadOutboxItem(AiCadCommand Command, string DisplayText, DateTimeOffset SavedAt);

/// <summary>桌面应用内的 AI CAD 会话接口</summary>
public sealed class DesktopAiCadSession
{
    private const string GuideVersion = "2026.10";
    private readonly IDesktopAiCadHost host;
    private readonly AiCadUnifiedWorkspace unified;
    private readonly DesktopAiCadPrinterContext printers;

    public DesktopAiCadSession(
        IDesktopAiCadHost host,
        AiCadUnifiedWorkspace unified,
        DesktopAiCadPrinterContext printers)
    {
        this.host = host;
        this.unified = unified;
        this.printers = printers;
        // Either source runs the same handler, so the prompt decision is made in one place.
        unified.AuthenticationRequired += (_, _) => PublishAuthenticationRequired();
        host.AuthenticationRequired += (_, _) => PublishAuthenticationRequired();
    }

    public event EventHandler? Changed;
    public event EventHandler? AuthPromptRequested;
    public string CurrentAccountScope => host.CurrentAccountScope;
    public bool Enabled => unified.Enabled;
    /// <summary>
    /// Reports only whether some network interface is up, not whether the service can be reached.
    /// </summary>
    public bool IsOnline => NetworkInterface.GetIsNetworkAvailable();
    /// <summary>
    /// Example: a non-blank token with the workspace disabled gives true; with the workspace
    /// enabled, LoginRequired must also be false.
    /// </summary>
    public bool IsAuthValid => !string.IsNullOrWhiteSpace(host.CurrentAccessToken) && (!unified.Enabled || !unified.LoginRequired);
    /// <summary>
    /// The guide counts as read only when the stored value equals GuideVersion, so changing that
    /// constant shows the guide again for every account.
    /// </summary>
    public bool IsGuideRead => host.Preferences.Get("aicad.guide." + CurrentAccountScope, string.Empty) == GuideVersion;

    public void MarkGuideRead() => host.Preferences.Set("aicad.guide." + CurrentAccountScope, GuideVersion);
    public void ResetGuide() => host.Preferences.Remove("aicad.guide." + CurrentAccountScope);
    public string GetDraft(string key) => host.Preferences.Get(DraftKey(key), string.Empty);
    public void SetDraft(string key, string value)
    {
        // Empty text deletes the entry instead of storing it, and GetDraft then returns the same
        // empty default.
        if (string.IsNullOrEmpty(value))
        {
            host.Preferences.Remove(DraftKey(key));
            return;
        }

        host.Preferences.Set(DraftKey(key), value);
    }
    public TorviNia.AiServer.Contracts.CadBuildSpace BuildSpace => printers.CurrentBuildSpace();
    public TorviNia.AiServer.Contracts.CadBuildSpace? SelectedBuildSpace => printers.Selected;
    public IReadOnlyList<DesktopAiCadBuildSpaceOption> BuildSpaceCandidates => printers.Candidates;
    public void SelectBuildSpace(TorviNia.AiServer.Contracts.CadBuildSpace space)
    {
        // The setter validates and persists first; if it throws, Changed is not raised.
        printers.Selected = space;
        Changed?.Invoke(this, EventArgs.Empty);
    }
    public string? ActiveDesignId => unified.ActiveDesignId;
    public string? ProjectListNotice => unified.ListNotice;
    /// <summary>
    /// Designs the workspace does not own yield an empty list, and the outbox is not read.
    /// </summary>
    public IReadOnlyList<AiCadOutboxItem> OutboxFor(string designId) =>
        unified.Owns(designId) ? unified.Outbox(designId) : [];

    public Task<AiCadDesignView> ReadAsync(string designId, CancellationToken cancellationToken = default) =>
        unified.ReadAsync(designId, cancellationToken);

    public Task<AiCadCommandReceipt> SendAsync(
        AiCadCommandType type,
        string designId,
        AiCadCommandPayload payload,
        CancellationToken cancellationToken = default) =>
        unified.SendAsync(type, designId, payload, cancellationToken);

    public Task<AiCadQuotaReading> QuotaAsync(string designId, CancellationToken cancellationToken = default)
        => unified.QuotaAsync(designId, cancellationToken);

    public Task ObserveAsync(
        string designId,
        Func<CancellationToken, Task> changed,
        CancellationToken cancellationToken) =>
        unified.ObserveAsync(designId, changed, cancellationToken);

    public Task EndDesignAsync(string designId, CancellationToken cancellationToken = default) =>
        unified.EndDesignAsync(designId, cancellationToken);

    public Task<bool> DrawingEnabledAsync(CancellationToken cancellationToken = default) =>
        unified.DrawingEnabledAsync(cancellationToken);
    public string DrawingDraftDirectory => unified.DrawingDraftDirectory;
    public Task<TorviNia.AiServer.Contracts.CadDrawingAsset> UploadDrawingAsync(
        Guid id,
        byte[] bytes,
        CancellationToken cancellationToken = default) =>
        unified.UploadDrawingAsync(id, bytes, cancellationToken);
    public Task<TorviNia.AiServer.Contracts.CadDrawingSnapshot> DrawingAsync(
        string designId,
        Guid? job,
        CancellationToken cancellationToken = default) =>
        unified.DrawingAsync(designId, job, cancellationToken);
    public Task<byte[]> DrawingImageAsync(TorviNia.AiServer.Contracts.CadDrawingAsset asset, CancellationToken cancellationToken = default) =>
        unified.DrawingImageAsync(asset, cancellationToken);

    public Task<IReadOnlyList<AiCadDesignSummary>> ListAsync(CancellationToken cancellationToken = default) => unified.ListAsync(cancellationToken);
    public IAsyncEnumerable<IReadOnlyList<AiCadDesignSummary>> ListPagesAsync(CancellationToken cancellationToken = default) =>
        unified.ListPagesAsync(cancellationToken);
    public Task<AiCadDesignSummary> ActiveSummaryAsync(CancellationToken cancellationToken = default) => unified.ActiveSummaryAsync(cancellationToken);

    public void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Scope "a" and key "b" give "aicad.draft.a.b", so drafts never mix between accounts.
    /// </summary>
    private string DraftKey(string key) => "aicad.draft." + CurrentAccountScope + "." + key;

    private void PublishAuthenticationRequired()
    {
        var scope = CurrentAccountScope;
        var expectedServiceVersion = string.Empty;
        // The notice holds the scope captured now and a delegate that rereads it, so listeners can
        // check IsCurrent later to drop notices from a previous account.
        var notice = new AiCadAuthenticationNotice(
            scope,
            expectedServiceVersion,
            () => (CurrentAccountScope, string.Empty));
        // Raises nothing if the scope reread for the notice already differs from the one just
        // captured.
        if (!notice.IsCurrent)
            return;
        // Prompts only when the workspace is enabled and either it reports that login is required
        // or the host has no token; Changed is raised in both cases with the notice as its
        // arguments.
        if (unified.Enabled && (unified.LoginRequired || string.IsNullOrWhiteSpace(host.CurrentAccessToken)))
            AuthPromptRequested?.Invoke(this, notice);
        Changed?.Invoke(this, notice);
    }
}
