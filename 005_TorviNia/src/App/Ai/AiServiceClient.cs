/*
 * Declares the desktop contracts for server-side AI jobs: one maps a project id to its alias, and
 * one gateway covers a job's lifecycle. Apart from reading service info, every gateway call is
 * addressed by a string job id. Each call that prepares, reads, sets context, starts, receipts,
 * cancels or resumes returns a CadJobSnapshot, so the caller sees the job's state after each step.
 */
using System.Net.Http.Json;
using System.Text.Json;
using TorviNia.AiServer.Contracts;

namespace TorviNia.App.Ai;

public interface IAiProjectAliasProvider
{
    Task<string> GetProjectAliasAsync(Guid projectId, CancellationToken cancellationToken);
}

/// <summary>桌面 AI 作业 HTTP 客户端。</summary>
public interface IAiAssistedJobGateway
{
    Task<CadAssistedServiceInfo> GetAssistedServiceAsync(CancellationToken cancellationToken = default);
    Task<CadJobSnapshot> PrepareJobAsync(CadJobPrepare request, CancellationToken cancellationToken = default);
    Task<CadJobSnapshot> ReadJobAsync(string jobId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Sends raw PNG bytes under a local input id the caller chooses, tied to an execution binding.
    /// Unlike the other job calls, it returns the stored artifact rather than a snapshot.
    /// </summary>
    Task<CadJobArtifact> UploadJobImageAsync(string jobId, string localInputId, byte[] png,
        CadExecutionBinding binding, CancellationToken cancellationToken = default);
    Task<CadJobSnapshot> SetJobContextAsync(string jobId, CadJobContext context, CancellationToken cancellationToken = default);
    Task<CadJobSnapshot> StartJobAsync(string jobId, CadJobStart request, CancellationToken cancellationToken = default);
    Task<CadJobSnapshot> SubmitBuildReceiptAsync(string jobId, CadBuildReceipt receipt, CancellationToken cancellationToken = default);
    Task<CadJobSnapshot> SubmitDeliveryReceiptAsync(string jobId, CadDeliveryReceipt receipt, CancellationToken cancellationToken = default);
    Task<CadJobSnapshot> CancelJobAsync(string jobId, CadCancelRequest request, CancellationToken cancellationToken = default);
    Task<CadJobSnapshot> ResumeJobAsync(string jobId, CadResumeRequest request, CancellationToken cancellationToken = default);
}
