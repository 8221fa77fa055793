/*
 * Declares the gateway for locally enhanced, controlled AI jobs and the proof of identity the
 * desktop supplies for it. The proof provider returns a client id paired with a credential. The
 * gateway works on jobs by string id: source bytes go up as an artifact, artifacts come back down
 * as bytes, and every other lifecycle call returns the updated job. Unlike the assisted job
 * gateway, each method here requires a cancellation token and has no default.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.AiClient.Native;

namespace TorviNia.App.Ai;

/// <summary>提供由桌面端本地事实授权的身份证明。</summary>
public interface ICadEnhancedExecutionProofProvider
{
    Task<CadEnhancedExecutionProof> GetExecutionProofAsync(CancellationToken token);
}

/// <summary>
/// As a positional record, a proof compares equal by value, field by field.
/// </summary>
public sealed record CadEnhancedExecutionProof(string ClientId, string Credential);

/// <summary>本地增强受控 AI HTTP 客户端。</summary>
public interface ICadEnhancedGateway
{
    Task<CadEnhancedService> GetEnhancedServiceAsync(CancellationToken token);
    Task<CadEnhancedJob> PrepareEnhancedAsync(CadEnhancedPrepare request, CancellationToken token);
    Task<CadEnhancedArtifact> UploadEnhancedSourceAsync(string jobId, byte[] bytes, CadEnhancedBinding binding, CancellationToken token);
    Task<CadEnhancedJob> ContextEnhancedAsync(string jobId, CadEnhancedContext context, CancellationToken token);
    /// <summary>
    /// Start and cancel take the same command type; only resume has its own request type.
    /// </summary>
    Task<CadEnhancedJob> StartEnhancedAsync(string jobId, CadEnhancedCommand command, CancellationToken token);
    Task<CadEnhancedJob> ReadEnhancedAsync(string jobId, CancellationToken token);
    Task<byte[]> DownloadEnhancedAsync(string jobId, CadEnhancedArtifact artifact, CancellationToken token);
    Task<CadEnhancedJob> ReceiptEnhancedAsync(string jobId, CadEnhancedReceipt receipt, CancellationToken token);
    Task<CadEnhancedJob> CancelEnhancedAsync(string jobId, CadEnhancedCommand command, CancellationToken token);
    Task<CadEnhancedJob> ResumeEnhancedAsync(string jobId, CadEnhancedResume request, CancellationToken token);
}
