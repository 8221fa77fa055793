/*
 * Restores a cloud-stored project file into a local project for the active account. Under a gate,
 * it reads the project's file head and the chosen file record and checks their ids and hashes
 * against each other. It then downloads and parses the bytes and checks the embedded cloud source
 * against the file record and its completed job. Only after every check passes does it write the
 * bytes locally, save a session record and register the local project. CheckFileOwner is called
 * again after each awaited remote or load step.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad.Models;
using Brinelor.Desktop.Resources;
using TorviNia.AiClient;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Ai;
using TorviNia.Core.Models;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.AiCad;

public sealed partial class AiCadUnifiedWorkspace : IDisposable
{
    /// <summary>
    /// When historical is false, fileId must be the head's current FileId. When it is true, any
    /// file of the project may be picked, and the head link is then left off the local project.
    /// </summary>
    public async Task<AiCadLocalProject> RestoreRemoteProjectAsync(Guid projectId, CancellationToken token, bool historical = false, Guid fileId = default)
    {
        // The wait sits outside the try, so a cancelled wait never releases a gate it did not
        // take. Every later failure still releases it in the finally block.
        await gate.WaitAsync(token);
        try
        {
            var account = Account;
            CheckFileOwner(account);
            requestAccount = account;
            await RequireFiles(account, token);
            var head = await gateway.FileHeadAsync(projectId, token);
            CheckFileOwner(account);
            if (!historical && head.FileId != fileId)
            {
                throw new InvalidOperationException("云端文件已更新，请刷新列表后选择。");
            }
            var file = await gateway.FileAsync(projectId, fileId, token);
            CheckFileOwner(account);
            // Any pick that is also the current head must still match the head's recorded
            // hash; any id mismatch means the two responses describe different files.
            if (head.ProjectId != projectId || file.Id != fileId || file.ProjectId != projectId || file.DocumentId != projectId || head.FileId == fileId && file.Sha256 != head.FileHash)
            {
                throw new InvalidDataException("FILE_HEAD_RESPONSE_MISMATCH");
            }
            byte[] bytes = await gateway.DownloadFileAsync(file, token);
            CheckFileOwner(account);
            await using var stream = new MemoryStream(bytes, false);
            var loaded = await CadProjectSerializer.LoadSnapshotAsync(stream, token);
            CheckFileOwner(account);
            var source = loaded.Document.OperationsSource;
            var query = loaded.Document.CadQuery;
            // A source tagged "ai-cad-server-cn" supplies head, job id and input hash. Otherwise
            // CadQuery supplies them, hashing a native query from the whole document and a legacy
            // one after conversion to the old source form.
            var remote = source?.CloudServiceId == "ai-cad-server-cn" ? source.CloudHead : query?.CloudHead;
            var jobId = source?.CloudServiceId == "ai-cad-server-cn" ? source.CloudJobId : query?.CloudJobId;
            var executionHash = source?.CloudServiceId == "ai-cad-server-cn"
                ? source.InputHash
                : query is { IsNative: true } ? SourceExecutionHash(loaded.Document) : query?.ToLegacySource().ExecutionHash();
            // Each field must match the file record. A missing job id is also rejected, which also
            // guarantees jobId.Value below is present.
            if (!jobId.HasValue || remote?.Id != projectId || remote.HeadRevisionId != file.ModelRevisionId || remote.Version != file.ModelHeadVersion || executionHash != file.SourceHash || loaded.Document.ProjectId != file.DocumentId || loaded.Document.Revision != file.DocumentRevision || CadEnhancedExecution.ContentHash(loaded.Document) != file.DocumentHash) throw new InvalidDataException("PROJECT_FILE_SOURCE_MISMATCH");
            source?.Validate(loaded.Document);
            query?.Validate(loaded.Document);
            var job = await gateway.JobAsync(jobId.Value, token);
            CheckFileOwner(account);
            // The job must be finished and built from the same input hash the file record names,
            // or the restore stops before anything is written.
            if (job.Id != jobId || job.State != "completed" || job.InputHash != file.SourceHash) throw new InvalidDataException("PROJECT_FILE_JOB_MISMATCH");
            // Fresh random ids mean restoring the same file twice yields two separate projects,
            // for example restored/P-<32 hex digits>.selritia under the account root.
            var folder = "P-" + Guid.NewGuid().ToString("N");
            var sessionId = "ops-" + Guid.NewGuid().ToString("N");
            var file_path = Path.Combine(RootFor(account), "restored", folder + ".selritia");
            await WritePrivate(account, file_path, bytes, token);
            Record restored = new()
            {
                Id = sessionId,
                Account = account,
                Title = file.FileName,
                Original = "从云端完整工程恢复",
                Job = job,
                RestoredFile = true,
                JobRequest = source is not null || (query is not null && query.IsNative)
                    ? new(Guid.Empty, SourcePayload(loaded.Document))
                    : null,
                CandidateVersion = 1,
                ProjectId = folder,
                SavedName = file.FileName,
                SavedAt = DateTimeOffset.UtcNow
            };
            await Save(restored, token);
            // The shape spec is left empty and the version starts at 1.
            var local = new AiCadLocalProject(folder, file.FileName, new AiCadModelSpec(AiCadShapeType.Empty), null, DateTimeOffset.UtcNow, null, AiCadDirtyReason.None, sessionId, 1, null)
            {
                CloudFileHead = head.FileId == fileId ? head : null
            };
            var project = await projects.RecordSavedAsync(local, loaded, file.FileName, file_path, false, token);
            CheckFileOwner(account);
            return project;
        }
        finally
        {
            gate.Release();
        }
    }

}

public sealed record AiCadCloudFilePage(IReadOnlyList<CadCloudFile> Files, Guid? Next, CadCloudFileHead? Head = null, IReadOnlySet<Guid>? UnacceptedFiles = null);
