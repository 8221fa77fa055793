/*
 * A record holding one AI CAD design's displayed state: source project, stage, messages, plan,
 * build task, candidate versions, outcome references and allowed commands. Init-only properties
 * add sync, queue and change flags, and two computed properties derive the selected candidate and
 * early failure.
 */
namespace Brinelor.Desktop.AiCad.Models;

public sealed record AiCadDesignView(
    string DesignId,
    string Title,
    AiCadDesignKind Kind,
    string SourceProjectId,
    string SourceProjectName,
    int Revision,
    AiCadStage Stage,
    AiCadPhaseInfo Phase,
    DateTimeOffset UpdatedAt,
    string OriginalText,
    IReadOnlyList<AiCadMessage> Messages,
    string AiNote,
    AiCadQuestion Question,
    AiCadPlan Plan,
    AiCadConfirmation Confirmed,
    AiCadBuildTask Task,
    IReadOnlyList<AiCadCandidate> Candidates,
    int? CurrentCandidate,
    AiCadAcceptedRef Accepted,
    AiCadSavedRef Saved,
    AiCadVerdict Verdict,
    AiCadLateResult Late,
    AiCadUnknownCheck UnknownCheck,
    DateTimeOffset? UploadStoppedAt,
    string FailNote,
    IReadOnlyList<AiCadCommandType> AllowedActions,
    string ProjectId,
    string ProjectName,
    string CapabilityVersion,
    IReadOnlyList<string> CommandIds)
{
    public AiCadSyncIssue SyncIssue { get; init; }

    public AiCadQueueInfo Queue { get; init; }

    public string TechnicalDetails { get; init; }

    /// <summary>
    /// Finds the first candidate whose Version equals CurrentCandidate; null when none is selected
    /// or none matches, e.g. CurrentCandidate 3 with versions 1 and 2.
    /// </summary>
    public AiCadCandidate? CurrentCandidateView
        => CurrentCandidate is { } version
        ? Candidates.FirstOrDefault(c => c.Version == version)
        : null;

    public bool PrinterChanged { get; init; }

    public bool LocalSourceChanged { get; init; }

    public bool CanRetryOriginalRequirement { get; init; }

    public bool CanResendOriginalCommand { get; init; }

    /// <summary>
    /// True only for an Incomplete stage with no confirmation and no build task recorded.
    /// </summary>
    public bool FailedBeforeModeling
        => Stage == AiCadStage.Incomplete && Confirmed is null && Task is null;
}
