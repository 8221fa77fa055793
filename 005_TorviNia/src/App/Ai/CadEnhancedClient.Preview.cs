using TorviNia.AiServer.Contracts;
using TorviNia.Core.Ai;
using TorviNia.Core.Models;

namespace TorviNia.App.Ai;

public sealed partial class CadEnhancedClient
{
    /// <summary>
    /// Downloads the candidate of a job that awaits confirmation, lets the host build it, archives
    /// the request's provenance into it and keeps it as the local candidate file. Its content hash
    /// becomes the candidate hash that apply and recovery compare against.
    /// </summary>
    private async Task<CadEnhancedPreview> BuildPreviewPayloadAsync(Guid requestId, CadDocument current,
        Func<byte[], string, CancellationToken, Task<CadProjectSnapshot>> build, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            var state = await ReadAsync(requestId, token);
            if (state.CancellationRequested || state.Cancel is not null || state.ApplyStarted
                || state.Job is not { State: "awaiting_confirmation", Candidate: { } candidate } job)
                throw new InvalidDataException("STATE_CONFLICT");
            CadEnhancedExecution.RequireBaseline(current, state.Prepare.Baseline);
            var payload = await _gateway.DownloadEnhancedAsync(job.JobId, candidate.Payload, token);
            state = state with { ClientBuildStarted = true };
            await SaveAsync(state, token);
            var snapshot = ArchiveGeneratedSource(await build(payload, candidate.Payload.Kind, token), state, candidate);
            using var bytes = new MemoryStream();
            await CadEnhancedExecution.WriteSourceAsync(snapshot, bytes, token);
            await RequireLocalStorageAsync(bytes.Length, token, consumingCandidate: requestId);
            await File.WriteAllBytesAsync(CandidatePath(requestId), bytes.ToArray(), token);
            state = state with { CandidateContentHash = CadEnhancedExecution.ContentHash(snapshot.Document) };
            await SaveAsync(state, token);
            return new CadEnhancedPreview(state, snapshot);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Moves a fully written state file over the request's state file.</summary>
    private static Task ReplaceStateAsync(string source, string target, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        File.Move(source, target, overwrite: true);
        return Task.CompletedTask;
    }
}
