/*
 * Immutable records describe a CAD design session and a message request sent to it, holding data
 * without behaviour. The session's init-only arrays default to empty, while the request may carry
 * an optional rebase and printer.
 */
namespace TorviNia.AiServer.Contracts;

public sealed record CadDesignSession(
    Guid Id,
    long Revision,
    string State,
    string Scope,
    CadEnhancedBaseline Baseline,
    CadDesignMessage[] Messages,
    CadDesignAnswer Answer,
    CadDesignReference Confirmation,
    string ModelingInstruction,
    Guid? ModelingRequestId,
    string JobId,
    string AcceptedCandidateId,
    string SavedContentHash,
    int DialogueCalls,
    decimal? DialogueYuan,
    string ErrorCode)
{
    /// <summary>
    /// Unless an initializer sets them to null, these arrays start empty, so readers can enumerate
    /// them without null checks.
    /// </summary>
    public CadEnhancedRequirement[] RetainedFitChecks { get; init; } = Array.Empty<CadEnhancedRequirement>();
    public string AppliedContentHash { get; init; }
    public CadDesignPrinter? Printer { get; init; }
    public CadEffectiveRequirement[] Requirements { get; init; } = Array.Empty<CadEffectiveRequirement>();
    public CadDesignRequirementChange[] Changes { get; init; } = Array.Empty<CadDesignRequirementChange>();
    /// <summary>
    /// Has no default, so it stays null until set.
    /// </summary>
    public Dictionary<string, double> ParameterChanges { get; init; }
    public int RequirementVersion { get; init; } = 0;
}

public sealed record CadDesignMessageRequest(
    Guid CommandId,
    long ExpectedRevision,
    string Message)
{
    /// <summary>
    /// Null unless the message also supplies a new baseline, scope and context.
    /// </summary>
    public CadDesignRebase? Source { get; init; }
    public CadDesignPrinter? Printer { get; init; }
}

public sealed record CadDesignRebase(CadEnhancedBaseline Baseline, string Scope, string Context);
