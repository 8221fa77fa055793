/*
 * Declares the workspace's private state: a shared JSON options instance, a predicate that decides
 * whether a failure counts as a transport error, and plain data classes for one design
 * conversation and its uploads, forks, cloud acceptances and receipt deliveries. Record is the
 * root object and holds lists of PreviousGeneration, CloudAcceptance and ReceiptDelivery entries.
 * A FileTransfer can point to one FileFork. FileFork and FileTransfer assign their command Guids
 * in property initializers, so an object keeps the same ids for as long as it lives unless code
 * replaces them.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Brinelor.Desktop.AiCad.Models;
using TorviNia.AiClient;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.AiCad;

public sealed partial class AiCadUnifiedWorkspace : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Returns true for HTTP or I/O failures, and for a cancellation the caller did not request.
    /// That case needs token to be uncancelled, and either delivery to be cancelled or the inner
    /// exception to be a TimeoutException, which is how HttpClient reports its own timeout.
    /// Example: an OperationCanceledException while token is cancelled gives false, whatever
    /// delivery holds.
    /// </summary>
    private static bool Transport(Exception error, CancellationToken token, CancellationToken delivery) =>
        error is HttpRequestException or IOException ||
        (error is OperationCanceledException && !token.IsCancellationRequested &&
         (delivery.IsCancellationRequested || error.InnerException is TimeoutException));

    /// <summary>
    /// An earlier generation kept for the conversation: the job, the request that produced it, a
    /// version number and whether it was rejected. Intent defaults to null.
    /// </summary>
    private sealed record PreviousGeneration(CadUnifiedJob Job, CadUnifiedJobRequest Request, int Version, bool Rejected, CadDesignIntent Intent = null);
    /// <summary>
    /// Mutable state of one design conversation. Its public setters let System.Text.Json fill it.
    /// Properties marked JsonIgnore are skipped, so after reading back they hold their initial
    /// values.
    /// </summary>
    private sealed class Record
    {
        public string Id { get; set; } = "";
        public string Account { get; set; } = "";
        public string Original { get; set; } = "";
        public string Title { get; set; } = "AI 设计";
        public Guid SessionCommand { get; set; }
        public CadUnifiedSession Session { get; set; } = null!;
        public CadUnifiedInteraction Interaction { get; set; } = null!;
        public Guid? TaskId { get; set; }
        public CadQueueSnapshot TaskQueue { get; set; }
        public bool TaskSnapshotPending { get; set; }
        public CadUnifiedDesignContext TaskSourceContext { get; set; } = null!;
        public CadUnifiedJob Job { get; set; } = null!;
        public CadUnifiedJob LatestTechnicalAttempt { get; set; } = null!;
        public CadUnifiedJobRequest JobRequest { get; set; } = null!;
        public Guid? PendingCommand { get; set; }
        public string PendingType { get; set; } = null!;
        public CadUnifiedMessage PendingMessage { get; set; } = null!;
        public bool MessageVersionFrozen { get; set; }
        public string DeliveryRejection { get; set; } = null!;
        public string CloudClosedReason { get; set; } = null!;
        public string CloudClosedTitle { get; set; } = null!;
        public string CloudClosedMessage { get; set; } = null!;
        public DateTimeOffset? SourceMovedAt { get; set; }
        public long? SourceMovedRevision { get; set; }
        public string SourcePreparationRejection { get; set; } = null!;
        public List<PreviousGeneration> PreviousGenerations { get; set; } = [];
        public Dictionary<string, long> EventCursors { get; set; } = new(StringComparer.Ordinal);
        public List<AiCadMessage> Messages { get; set; } = [];
        public DateTimeOffset Updated { get; set; } = DateTimeOffset.UtcNow;
        public CadTaskBusinessResult BusinessResult { get; set; }
        public DateTimeOffset? LastReadSucceededAt { get; set; }
        public AiCadSyncIssue SyncIssue { get; set; }
        /// <summary>
        /// Ignored in JSON, so a record read back starts again at "snapshot".
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore] public string ReadPhase { get; set; } = "snapshot";
        public string ProjectId { get; set; }
        public string SavedName { get; set; }
        public bool RestoredFile { get; set; }
        public DateTimeOffset? SavedAt { get; set; }
        /// <summary>
        /// A fresh Guid for each new Record. When the record is read from JSON, the stored value
        /// replaces it, so the computed empty baseline keeps the same project id.
        /// </summary>
        public Guid BaselineProjectId { get; set; } = Guid.NewGuid();
        public bool Rejected { get; set; }
        public long ActiveVersion { get; set; }
        public Guid? EndCommand { get; set; }
        public long EndVersion { get; set; }
        public bool Ended { get; set; }
        public List<ReceiptDelivery> ReceiptDeliveries { get; set; } = [];
        public bool RemoteBaselineMissing { get; set; }
        public Guid? BaselineUpload { get; set; }
        public List<CloudAcceptance> CloudAcceptances { get; set; } = [];
        public bool ReconfirmationPending { get; set; }
        public int CandidateVersion { get; set; }
        public string SourceProjectId { get; set; }
        public Guid? SourceJobId { get; set; }
        public string SourceProjectName { get; set; }
        public CadCloudFileHead SourceFileHead { get; set; }
        public string BaselineHash { get; set; }
        public long BaselineRevision { get; set; }
        public bool LocalSourceChanged { get; set; }
        public CadDesignPrinter FrozenPrinter { get; set; }
        public CadDesignPrinter CheckedPrinter { get; set; }
        public string PrinterCheckNote { get; set; }
        public JsonElement? Capabilities { get; set; }
        [System.Text.Json.Serialization.JsonIgnore] public CadProjectSnapshot FrozenBaseline { get; set; }
        /// <summary>
        /// Returns FrozenBaseline when it is set. Otherwise it builds a new snapshot on every read:
        /// an empty document carrying BaselineProjectId, with a new-project context. That context's
        /// ReferenceWorkspace comes from the frozen printer's BuildSpace when that is not null.
        /// Example: with no frozen baseline and no frozen printer, the result is an empty document
        /// with a plain new-project context.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore] public CadProjectSnapshot Baseline => FrozenBaseline ??
            new(CadDocument.Empty with { ProjectId = BaselineProjectId },
                FrozenPrinter?.BuildSpace is { } space
                    ? CadProjectAuthoringContext.CreateNewProject() with { ReferenceWorkspace = AiCadBuildSpaces.Workspace(space) }
                    : CadProjectAuthoringContext.CreateNewProject());
    }
    /// <summary>
    /// Ids for copying a file into a new project. Each Guid and both local names are created once
    /// with the object, so sending again from the same FileFork reuses them. Head holds the cloud
    /// project once it is known, and Completed marks the fork as finished.
    /// </summary>
    private sealed class FileFork
    {
        public Guid Project { get; set; } = Guid.NewGuid();
        public Guid Revision { get; set; } = Guid.NewGuid();
        public Guid RevisionCommand { get; set; } = Guid.NewGuid();
        public Guid HeadCommand { get; set; } = Guid.NewGuid();
        public Guid Upload { get; set; } = Guid.NewGuid();
        public string LocalProject { get; set; } = $"P-{Guid.NewGuid():N}";
        public string Design { get; set; } = $"ops-{Guid.NewGuid():N}";
        public CadCloudProject Head { get; set; }
        public bool Completed { get; set; }
    }
    /// <summary>
    /// Progress of one project upload, with its own command Guid for the create, complete and
    /// accept requests, each made at construction. The flags record which steps have finished and
    /// why the transfer stopped. RenewalCommand stays null until set, and Fork holds an optional
    /// FileFork.
    /// </summary>
    private sealed class FileTransfer
    {
        public string Account { get; set; } = "";
        public string LocalProject { get; set; } = "";
        public string Location { get; set; } = "";
        public CadProjectUploadRequest Request { get; set; }
        public Guid CreateCommand { get; set; } = Guid.NewGuid();
        public CadCloudFileHead Baseline { get; set; }
        public bool BytesSent { get; set; }
        public Guid CompleteCommand { get; set; } = Guid.NewGuid();
        public CadCloudFile File { get; set; }
        public Guid AcceptCommand { get; set; } = Guid.NewGuid();
        public CadCloudFileHead Accepted { get; set; }
        public bool Conflict { get; set; }
        public bool Expired { get; set; }
        public bool Closed { get; set; }
        public string ClosedReason { get; set; }
        public bool Retired { get; set; }
        public bool RecoverySourceOnly { get; set; }
        public Guid? RenewalCommand { get; set; }
        public FileFork Fork { get; set; }
    }
    /// <summary>
    /// Acceptance of one job into a cloud project through a revision request and a head request,
    /// each with its own command Guid. It also holds whether the revision was created, the
    /// resulting project and a conflict flag.
    /// </summary>
    private sealed class CloudAcceptance
    {
        public Guid Job { get; set; }
        public Guid Project { get; set; }
        public bool AsNewProject { get; set; }
        public Guid RevisionCommand { get; set; }
        public CadCloudRevisionRequest RevisionRequest { get; set; }
        public bool RevisionCreated { get; set; }
        public Guid HeadCommand { get; set; }
        public CadCloudHeadRequest HeadRequest { get; set; }
        public CadCloudProject Accepted { get; set; }
        public bool Conflict { get; set; }
    }
    /// <summary>
    /// One receipt to send for a job under a fixed command id, with whether it was delivered and
    /// the last error text.
    /// </summary>
    private sealed class ReceiptDelivery
    {
        public Guid Command { get; set; }
        public Guid Job { get; set; }
        public CadClientReceiptRequest Request { get; set; }
        public bool Delivered { get; set; }
        public string Error { get; set; }
    }
}
