/*
 * Connects the CAD editor's AI CAD calls to the workspace, the local project store, the operations
 * rebuilder and the printer context. Applying a candidate runs through the workspace, then reads
 * the resulting project snapshot from the store. Saving records the file in the store, binds it to
 * its design and may push a cloud sync. Apply and save note the account scope before awaiting and
 * compare it afterwards, so a mid-call account switch is rejected or ignored. Every rebuild
 * receives a deferred printer lookup whose safety policy is kept only for drafts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.AiCad.Models;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed class DesktopCadEditorAiCadBridge(IDesktopAiCadHost host, DesktopAiCadSession session,
    AiCadUnifiedWorkspace workspace, AiCadProjectStore projects, CadOperationsRebuilder rebuilder,
    DesktopAiCadPrinterContext printers, ILogger<DesktopCadEditorAiCadBridge>? logger = null) : ICadEditorAiCadBridge
{
    public string AccountScope => host.CurrentAccountScope;
    public bool CanRebuildOperations => rebuilder.Enabled;
    public async Task<CadAiCandidateApplication> ApplyCandidateAsync(string designId, int version,
        bool toNewProject, CancellationToken token)
    {
        string owner = AccountScope;
        var project = await workspace.ApplyAsync(
            designId, version, toNewProject, token);
        CadProjectSnapshot snapshot = await projects.ReadSnapshotAsync(project, token);
        if (owner != AccountScope)
        {
            throw new OperationCanceledException("账号已切换，原工程保持不变。", token);
        }
        return new(project.ProjectId, snapshot, project.DisplayName,
            project.DesignId, project.FromVersion);
    }

    public async Task<CadProjectSnapshot?> UndoApplyAsync(
        string localProjectId, CancellationToken token)
    {
        // The store keeps the project's state before the applied candidate as its undo snapshot;
        // undoing makes it the project's draft again.
        var project = projects.Find(localProjectId);
        // Returns null when the project is unknown or has no undo snapshot. Clearing
        // UndoSnapshotToken means a second undo also returns null.
        if (project?.UndoSnapshotToken is not { } undo) return null;
        var restored = projects.Upsert(project with { DraftSnapshotToken = undo, UndoSnapshotToken = null });
        return await projects.ReadSnapshotAsync(restored, token);
    }

    public async Task<string?> ProjectSavedAsync(string localProjectId,
        CadProjectSnapshot snapshot, string displayName, string locationToken,
        bool saveAs, string ownerScope, CancellationToken token)
    {
        var project = projects.Find(localProjectId);
        // Refuses a save reported under a stale scope, or one whose snapshot document id differs
        // from the project's document id.
        if (ownerScope != AccountScope || project?.DocumentId != snapshot.Document.ProjectId)
        {
            return null;
        }
        AiCadLocalProject saved = await projects.RecordSavedAsync(
            project, snapshot, displayName, locationToken, saveAs, token);
        // Checked again after the awaited store write. The save stays recorded, but design binding
        // and cloud sync are skipped for the old account.
        if (ownerScope != AccountScope) return null;
        if (saved.DesignId is not null)
        {
            await workspace.BindSavedProjectAsync(saved.DesignId, saved.ProjectId, displayName, token);
        }
        bool cloudMirror = snapshot.Document.OperationsSource?.CloudServiceId
            == "ai-cad-server-cn";
        // Sync is attempted only when the workspace is enabled and the document either came from
        // the cloud operations service or carries a cloud CadQuery job id.
        if (workspace.Enabled && (cloudMirror || snapshot.Document.CadQuery?.CloudJobId is not null))
        {
            try
            {
                // The linked source caps the sync at 45 seconds while still honouring the caller's
                // token.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(TimeSpan.FromSeconds(45));
                await workspace.SynchronizeSavedFileAsync(saved.ProjectId, deadline.Token);
            }
            catch (Exception ex) when (ex is IOException or System.Net.Http.HttpRequestException
                or InvalidOperationException or OperationCanceledException)
            {
                logger?.LogWarning("[AI CAD] 保存后的同步待恢复：{ErrorType}", ex.GetType().Name);
            }
        }
        return saved.ProjectId;
    }

    public void ProjectSaveFailed(string localProjectId, string ownerScope)
    {
        // Failures reported for a previous account leave the current account's projects untouched.
        if (ownerScope != AccountScope) return;
        var project = projects.Find(localProjectId);
        if (project is not null)
            projects.Upsert(project with { SaveFailedAt = DateTimeOffset.Now });
    }

    public Task RecordAppliedSnapshotAsync(string localProjectId, CadProjectSnapshot snapshot, CancellationToken token)
        => workspace.RecordAppliedSnapshotAsync(localProjectId, snapshot, token);

    public Task<CadDocument> RebuildOperationsAsync(CadDocument baseline, JsonElement graph,
        CadFeaturePlanSource? plan, CancellationToken token)
    {
        // Parsed as plan present, or (cloud-sourced operations and a draft graph). A supplied
        // feature plan therefore always rebuilds as a draft.
        bool draft = plan is not null || baseline.OperationsSource is
            { CloudServiceId: "ai-cad-server-cn" } source
            && TorviNia.AiServer.Contracts.CadDraftPolicy.IsDraft(source.Graph);
        // The printer is resolved through the delegate at whatever point the rebuilder calls it.
        // It throws InvalidOperationException if no printer is available.
        return rebuilder.RebuildAsync(baseline, graph, () => FreezePrinter(draft), token,
            plan);
    }

    public Task<CadDocument> RebuildCadQueryAsync(CadDocument baseline,
        IReadOnlyList<CadQueryParameter> parameters, CancellationToken token)
        => rebuilder.RebuildLegacyAsync(baseline, parameters,
            () => FreezePrinter(false), token);

    public Task<CadDocument> AcceptCadQueryCandidateAsync(CadDocument baseline,
        CadDocument candidate, CancellationToken token)
    {
        var query = candidate.CadQuery;
        // A missing or non-native CadQuery candidate is accepted as-is without any rebuild.
        if (query is null || !query.IsNative)
            return Task.FromResult(candidate);
        return rebuilder.RebuildAsync(baseline, query.ToNativeSource().Payload(),
            () => FreezePrinter(false), token, acceptNative: true);
    }

    public Task NotifyCadQueryAppliedAsync(CadProjectSnapshot snapshot, CancellationToken token)
        => rebuilder.RecordLegacyReceiptAsync(snapshot, "applied", null, token);

    public Task<string> QuotaTextAsync(CadDocument document, CancellationToken token)
        => rebuilder.QuotaTextAsync(document, token);

    private CadDesignPrinter FreezePrinter(bool draft)
    {
        CadDesignPrinter printer = printers.CurrentPrinter()
            ?? throw new InvalidOperationException("没有可用的设计参考打印机。");
        // Non-draft rebuilds get a record copy with SafetyPolicy set to null, while drafts keep
        // the printer's policy.
        return draft ? printer : printer with { SafetyPolicy = null };
    }

}
