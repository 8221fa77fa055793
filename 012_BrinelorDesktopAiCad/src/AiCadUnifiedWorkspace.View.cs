/*
 * Builds the page view of an AI CAD design from one stored record. StageOf picks the stage by
 * testing record fields in a fixed priority, AllowedAt turns that stage into the commands offered,
 * and View builds the candidates, the linked local project, the build task and the queue around
 * them. The remaining helpers build a command receipt, recognise login failures, and refuse work
 * while the selected source project differs from its frozen baseline.
 */
using Brinelor.Desktop.AiCad.Models;
using TorviNia.AiClient.Unified;

namespace Brinelor.Desktop.AiCad;

public sealed partial class AiCadUnifiedWorkspace
{
    /// <summary>The page view of one design record, built from what the record holds.</summary>
    private AiCadDesignView View(Record record)
    {
        // A checked printer takes precedence over the frozen one; with neither, the printer name
        // is empty.
        var printer = record.CheckedPrinter ?? record.FrozenPrinter;
        // The scope holds the record and the values that the candidate filter and projection
        // lambdas read; revision and candidateVersion both take CandidateVersion.
        var scope = new CandidateView
        {
            record = record, candidateVersion = record.CandidateVersion, workspace = this,
            graph = record.JobRequest?.Graph ?? default, printerNote = record.PrinterCheckNote ?? string.Empty,
            revision = record.CandidateVersion, printerName = printer?.Name ?? string.Empty
        };
        // Generations that pass IsUpToCandidate are projected in the order VisibleGenerations
        // returns them.
        var candidates = VisibleGenerations(record).Where(scope.IsUpToCandidate).Select(scope.ToCandidate).ToArray();
        // The first stored project that IsFromCandidate accepts is the linked one. With none, the
        // accepted reference is null, and the project id and saved name fall back to the record's
        // own values.
        var project = projects.All.FirstOrDefault(scope.IsFromCandidate);
        var stage = StageOf(record);
        // A task exists only when the record has a job. The second count is never below 1, so
        // attempt 0 gives 0 and 1. The cancel time is the record's update time only in state
        // "cancelled".
        var task = record.Job is { } job
            ? new AiCadBuildTask(job.Id.ToString("D"), job.Attempt, Math.Max(job.Attempt, 1), job.CreatedAt,
                job.State == "cancelled" ? record.Updated : null, 0)
            : null;
        // The kind is ModifyProject exactly when SourceProjectId is set. The error code comes from
        // the delivery rejection first, then the job, then the interaction. The project id and
        // saved name prefer the record's values over the linked project's. A pending command
        // appears as a one-element list in "D" format; otherwise the list is empty.
        return new AiCadDesignView(
            record.Id, record.Title,
            record.SourceProjectId is null ? AiCadDesignKind.New : AiCadDesignKind.ModifyProject,
            record.SourceProjectId!, record.SourceProjectName!, record.CandidateVersion, stage,
            new AiCadPhaseInfo([], 0), record.Updated, record.Original, record.Messages.ToArray(),
            record.Interaction?.Reply!, null!, null!, null!, task!, candidates,
            record.CandidateVersion > 0 ? record.CandidateVersion : null,
            project is null ? null! : new AiCadAcceptedRef(record.CandidateVersion, project.CreatedAt, project.DesignId ?? record.Id),
            null!, null!, null!, null!, null, record.DeliveryRejection ?? record.Job?.ErrorCode ?? record.Interaction?.ErrorCode!,
            AllowedAt(stage), record.ProjectId ?? project?.ProjectId!, record.SavedName ?? project?.DisplayName!,
            string.Empty, record.PendingCommand is { } pending ? [pending.ToString("D")] : [])
        {
            // Queue is built from the interaction, job, task queue and task id together, and
            // PrinterChanged is derived from the whole record.
            SyncIssue = record.SyncIssue,
            Queue = QueueView(record.Interaction, record.Job, record.TaskQueue, record.TaskId)!,
            PrinterChanged = PrinterChanged(record),
            LocalSourceChanged = record.LocalSourceChanged
        };
    }

    /// <summary>The stage a record stands in, from its end and closure, its local project, its job and its turn.</summary>
    private static AiCadStage StageOf(Record record) => record switch
    {
        { Ended: true } or { CloudClosedReason: not null } => AiCadStage.Ended,
        { RemoteBaselineMissing: true } => AiCadStage.SourceUnavailable,
        { ProjectId: not null, SavedAt: not null } => AiCadStage.Saved,
        { ProjectId: not null } => AiCadStage.Applied,
        { Rejected: true } => AiCadStage.Rejected,
        { PendingCommand: not null } => AiCadStage.Analyzing,
        { DeliveryRejection: not null } => AiCadStage.Service,
        { Job.State: "queued" or "running" or "cancel_requested" } => AiCadStage.Building,
        { Job.State: "completed" } => AiCadStage.Review,
        { Job.State: "cancelled" } => AiCadStage.Cancelled,
        { Job.State: "failed" } => AiCadStage.Incomplete,
        { Interaction.State: "queued" or "running" } => AiCadStage.Analyzing,
        { Interaction.State: "failed" } => AiCadStage.Incomplete,
        { Interaction.Graph: not null } => AiCadStage.Confirm,
        { Interaction: not null } => AiCadStage.NeedsInfo,
        _ => AiCadStage.Analyzing
    };

    /// <summary>The commands a stage allows, by the first commit's fake server's table (part 006); a record holds
    /// no rerun grant, so Incomplete and Cancelled allow Revise alone.</summary>
    private static AiCadCommandType[] AllowedAt(AiCadStage stage) => stage switch
    {
        AiCadStage.NeedsInfo => [AiCadCommandType.Answer, AiCadCommandType.Revise, AiCadCommandType.Replace],
        AiCadStage.Confirm => [AiCadCommandType.Confirm, AiCadCommandType.Revise, AiCadCommandType.Replace],
        AiCadStage.AwaitingSource => [AiCadCommandType.ResumeUpload],
        AiCadStage.Building => [AiCadCommandType.Cancel],
        AiCadStage.Review => [AiCadCommandType.Accept, AiCadCommandType.Revise, AiCadCommandType.RejectCandidate, AiCadCommandType.Readapt],
        AiCadStage.Applied => [AiCadCommandType.SavedReceipt],
        AiCadStage.Saved or AiCadStage.Incomplete or AiCadStage.Cancelled => [AiCadCommandType.Revise],
        AiCadStage.Rejected or AiCadStage.Unsupported => [AiCadCommandType.Replace],
        AiCadStage.Service => [AiCadCommandType.RetryService],
        AiCadStage.Unknown => [AiCadCommandType.QueryUnknown],
        _ => []
    };

    /// <summary>The receipt of the command just sent: accepted once nothing is left pending or rejected.</summary>
    private static AiCadCommandReceipt ToReceipt(Record record) => new(
        (record.PendingCommand?.ToString("D") ?? record.Messages.LastOrDefault(m => m.CommandId is not null)?.CommandId) ?? string.Empty,
        record.PendingCommand is null && record.DeliveryRejection is null, record.Id, record.DeliveryRejection);

    /// <summary>
    /// Status 401 or 403, or the code LOGIN_REQUIRED, counts as a login failure; any other status
    /// and code combination does not.
    /// </summary>
    private static bool IsAuthenticationFailure(CadUnifiedException exception) =>
        exception.Status is 401 or 403 || exception.Code == "LOGIN_REQUIRED";

    /// <summary>The rejection a failed background delivery leaves on the record: the cloud's own code.</summary>
    private static string ClassifyCloudDelivery(CadUnifiedException exception) => exception.Code;

    /// <summary>A source conflict stands until the source project again matches the frozen baseline.</summary>
    private async Task AssertSelectedMasterCurrent(Record record, CancellationToken token)
    {
        // Records without a source project pass unchecked. A source id that no longer resolves
        // throws InvalidDataException "CONTEXT_STALE" before the baseline is compared.
        if (record.SourceProjectId is { } id)
            await RequireCurrentBaseline(record, projects.Find(id) ?? throw new InvalidDataException("CONTEXT_STALE"), token);
    }
}
