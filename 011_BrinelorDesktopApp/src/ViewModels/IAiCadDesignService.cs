/*
 * Declares what the view models rely on for an AI CAD design session: account scope, connectivity
 * and entry state, reading a design and sending typed commands to it, quota, change observation,
 * per-version candidate snapshots, a per-design outbox, keyed drafts, build-space selection and
 * drawing upload or resolution. Two events let consumers respond to state changes and to sign-in
 * prompts.
 */
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.AiCad.Models;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>The AI CAD design session as the design, compose and workspace view models use it
/// (served by <see cref="DesktopAiCadUiService"/>).</summary>
public interface IAiCadDesignService
{
    string AccountScope { get; }
    AiCadEntryBlock EntryBlock { get; }
    bool IsOnline { get; }
    bool IsAuthValid { get; }
    string ActiveDesignId { get; }
    event EventHandler Changed;
    event EventHandler AuthPromptRequested;
    Task<AiCadDesignView> ReadAsync(string designId, CancellationToken token);
    Task<AiCadCommandReceipt> SendAsync(AiCadCommandType type, string designId, AiCadCommandPayload payload,
        CancellationToken token = default);
    Task<AiCadQuotaReading> QuotaAsync(string designId, CancellationToken token);
    /// <summary>
    /// The changed callback takes a cancellation token and returns a task, so a handler can run
    /// asynchronous work for each notification it receives.
    /// </summary>
    Task ObserveAsync(string designId, Func<CancellationToken, Task> changed, CancellationToken token);
    Task EndDesignAsync(string designId, CancellationToken token = default);
    Task<TorviNia.Core.Models.CadProjectSnapshot> CandidateAsync(string designId, int version, CancellationToken token);
    IReadOnlyList<AiCadOutboxItem> OutboxFor(string designId);
    /// <summary>
    /// Drafts are plain strings stored under caller-chosen keys, and the nullable return allows for
    /// a key with no draft.
    /// </summary>
    string? GetDraft(string key);
    void SetDraft(string key, string value);
    bool IsGuideRead { get; }
    void MarkGuideRead();
    TorviNia.AiServer.Contracts.CadBuildSpace SelectedBuildSpace { get; }
    IReadOnlyList<DesktopAiCadBuildSpaceOption> BuildSpaceCandidates { get; }
    /// <summary>
    /// SelectedBuildSpace reads back the space chosen here, and BuildSpaceCandidates lists the
    /// options offered for choosing.
    /// </summary>
    void SelectBuildSpace(TorviNia.AiServer.Contracts.CadBuildSpace space);
    Task<AiCadDesignSummary?> ActiveSummaryAsync(CancellationToken token);
    Task<bool> DrawingEnabledAsync(CancellationToken token);
    Task<TorviNia.AiServer.Contracts.CadDrawingAsset> UploadDrawingAsync(Guid id, byte[] bytes, CancellationToken token);
    Task<TorviNia.AiServer.Contracts.CadDrawingAsset> ResolveDrawingAsync(TorviNia.AiServer.Contracts.CadDrawingAsset asset,
        CancellationToken token);
    string DrawingDraftDirectory { get; }
}

/// <summary>Why AI CAD can't be entered now: None when it can.</summary>
public enum AiCadEntryBlock
{
    None,
    Disabled,
    LocalMode,
    SignedOut
}
