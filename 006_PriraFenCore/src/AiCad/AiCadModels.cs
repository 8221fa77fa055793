namespace PriraFen.Core.AiCad;

// The AI CAD records that AiCadFakeDesignServer and AiCadFakeCatalog exchange, with the shapes of
// their repeats in Brinelor.Desktop.AiCad.Models (part 012), only the members used here.

/// <summary>Parametric description of a model. Only the fields the chosen <paramref name="Type"/> requires are
/// used.</summary>
public sealed record AiCadModelSpec(
    AiCadShapeType Type,
    double Width = 0,
    double Depth = 0,
    double Height = 0,
    double Slot = 0,
    double Angle = 0,
    double Channel = 0,
    int Cells = 0,
    double Wall = 0,
    double Thickness = 0,
    double Hole = 0,
    double Inset = 0,
    double BottomDiameter = 0,
    double TopDiameter = 0);

/// <summary>Position of the current CAD command inside a multi-command plan: its index and the labels of all
/// phases.</summary>
public sealed record AiCadPhaseInfo(IReadOnlyList<string> Labels, int Index);

/// <summary>A message of the AI flow, optionally tied to a command and marked with the kind of command it belongs
/// to.</summary>
public sealed record AiCadMessage(
    AiCadMessageRole Role,
    string Text,
    DateTimeOffset At,
    string? CommandId = null,
    AiCadCommandType? Kind = null);

public sealed record AiCadQuestion(
    string QuestionId, string Text, string Why,
    IReadOnlyList<string> Options, string? OtherPlaceholder = null,
    IReadOnlyList<string>? KnownFacts = null);

public sealed record AiCadKeyValue(string Key, string Value, string? Note = null);

/// <summary>
/// One entry per changed plan value; From and To are held as text.
/// </summary>
public sealed record AiCadChange(string Key, string From, string To, string? Note = null);

/// <summary>
/// Rev identifies this plan revision; a confirmation names the revision it approves through
/// PlanRev.
/// </summary>
public sealed record AiCadPlan(
    int Rev, string What, string Parts,
    IReadOnlyList<AiCadKeyValue> Dims, string PrintNote,
    IReadOnlyList<string> Tradeoffs, IReadOnlyList<string> Defaults,
    IReadOnlyList<AiCadChange> Changes, string Printer,
    AiCadModelSpec Spec,
    IReadOnlyList<string>? Requirements = null);

public sealed record AiCadConfirmation(
    int PlanRev, DateTimeOffset At,
    string CommandId, string CapabilityVersion, string PrintRule);

/// <summary>
/// The command envelope: command type, target design and the type's payload.
/// </summary>
public sealed record AiCadCommand(
    string CommandId,
    AiCadCommandType Type,
    string? DesignId,
    AiCadCommandPayload Payload,
    DateTimeOffset CreatedAt);

/// <summary>
/// Payload per command type; not every command needs one, so every member is optional.
/// </summary>
public sealed record AiCadCommandPayload(
    string? Text = null,
    string? QuestionId = null,
    string? Value = null,
    string? Label = null,
    int? PlanRev = null,
    int? CandidateVersion = null,
    string? ProjectId = null,
    string? ProjectName = null,
    string? FileName = null,
    string? Printer = null,
    AiCadModelSpec? Spec = null,
    IReadOnlyList<AiCadChange>? ManualEdits = null);

public sealed record AiCadCommandReceipt(
    string CommandId,
    bool Accepted,
    string? DesignId,
    string? RejectReason = null);

public sealed record AiCadAcceptedRef(
    int Version,
    DateTimeOffset At,
    string CommandId);

/// <summary>
/// Snapshot of a running build; RequestsUsed counts against RequestsMax, and a non-null
/// CancelledAt marks the task as cancelled.
/// </summary>
public sealed record AiCadBuildTask(
    string TaskId,
    int RequestsUsed,
    int RequestsMax,
    DateTimeOffset StartedAt,
    DateTimeOffset? CancelledAt,
    int PhaseIndex);

public sealed record AiCadCandidate(
    int Version,
    int PlanRev,
    string Printer,
    DateTimeOffset At,
    string? ModelAssetUrl,
    AiCadModelSpec Spec,
    IReadOnlyList<string> ReviewImageUrls,
    string ReviewSummary,
    string ReviewSeen,
    IReadOnlyList<AiCadKeyValue> Dims,
    IReadOnlyList<string> ToJudge,
    IReadOnlyList<string> Checks,
    IReadOnlyList<AiCadChange> Changes,
    bool Rejected)
{
    public string? PrinterAiRange { get; init; }
}

public sealed record AiCadSavedRef(
    string FileName,
    string ProjectId,
    DateTimeOffset At,
    int FromVersion,
    IReadOnlyList<AiCadKeyValue> SavedDims,
    IReadOnlyList<AiCadChange> ManualEditsBeforeSave,
    AiCadModelSpec? Spec);

public sealed record AiCadVerdict(
    AiCadVerdictType Type,
    string? Note,
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> Expressible,
    string? Alternative);

public sealed record AiCadLateResult(
    DateTimeOffset At,
    string? ModelAssetUrl,
    AiCadModelSpec? Spec,
    string? ThumbnailUrl);

public sealed record AiCadUnknownCheck(int Attempts, DateTimeOffset LastCheckedAt);

/// <summary>
/// A design as the history list shows it.
/// </summary>
public sealed record AiCadDesignSummary(
    string DesignId,
    string Title,
    AiCadStage Stage,
    DateTimeOffset UpdatedAt,
    string? ThumbnailUrl,
    string? ProjectId,
    AiCadModelSpec? Spec);

/// <summary>
/// Read-only snapshot of one design request.
/// </summary>
public sealed record AiCadDesignView(
    string DesignId,
    string Title,
    AiCadDesignKind Kind,
    string? SourceProjectId,
    string? SourceProjectName,
    int Revision,
    AiCadStage Stage,
    AiCadPhaseInfo? Phase,
    DateTimeOffset UpdatedAt,
    string OriginalText,
    IReadOnlyList<AiCadMessage> Messages,
    string? AiNote,
    AiCadQuestion? Question,
    AiCadPlan? Plan,
    AiCadConfirmation? Confirmed,
    AiCadBuildTask? Task,
    IReadOnlyList<AiCadCandidate> Candidates,
    int? CurrentCandidate,
    AiCadAcceptedRef? Accepted,
    AiCadSavedRef? Saved,
    AiCadVerdict? Verdict,
    AiCadLateResult? Late,
    AiCadUnknownCheck? UnknownCheck,
    DateTimeOffset? UploadStoppedAt,
    string? FailNote,
    IReadOnlyList<AiCadCommandType> AllowedActions,
    string? ProjectId,
    string? ProjectName,
    string CapabilityVersion,
    IReadOnlyList<string> CommandIds);

/// <summary>
/// AiMaxMillimeters is null when no numeric limit applies.
/// </summary>
public sealed record AiCadPrinterRule(
    string Name,
    string PhysicalSize,
    string AiRange,
    double? AiMaxMillimeters);

public static class AiCadStageRules
{
    /// <summary>
    /// Analyzing, Building, Saved, Cancelled and Ended offer no end of the AI session; Unknown
    /// offers it only in the domestic edition.
    /// </summary>
    public static bool CanOfferEndDesign(
        AiCadStage stage, bool domestic = false)
        => stage is not (AiCadStage.Analyzing or AiCadStage.Building
                     or AiCadStage.Saved or AiCadStage.Cancelled
                     or AiCadStage.Ended)
            && (stage is not AiCadStage.Unknown || domestic);
}
