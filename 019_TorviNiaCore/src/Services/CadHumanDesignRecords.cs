/*
 * Turns human-entered text and decisions into changes on an immutable CadDocument: requirements,
 * assumptions, the design brief, dimension measurements and accept or reject reviews. Text entries
 * first pass through Input, which bounds and trims them, and are recorded by
 * CadDesignRecordService.RecordInput before the new record is added through nested `with` copies.
 * Most paths end in Valid, which runs the archive contract check, so a document that breaks the
 * contract throws instead of being returned. Measure and Review work from a project snapshot
 * rather than a bare document.
 */
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

public static class CadHumanDesignRecords
{
    /// <summary>
    /// A new requirement always starts as an active acceptance requirement with priority 50, the
    /// human_review policy and version 1. It is sourced from the freshly recorded input, and that
    /// input is linked to it in the AI context on both paths.
    /// </summary>
    public static CadDocument Requirement(CadDocument document, string text, string? replaces = null)
    {
        var input = Input(text);
        var captured = CadDesignRecordService.RecordInput(document, input);
        var requirement = new CadDesignRequirement(
            Guid.NewGuid().ToString("N"),
            input.Text,
            input.Id,
            1)
        {
            Kind = "acceptance",
            Priority = 50,
            VerificationPolicyId = "human_review",
            Status = "active"
        };
        // Replacing needs exactly one active requirement with that id. If there is none, it throws
        // REQUIREMENT_VERSION_CONFLICT, and if there are several, SingleOrDefault throws. The
        // replacement copies the prior Kind, Priority and VerificationPolicyId, so only the text
        // and source input change.
        if (replaces is not null)
        {
            var prior = captured.DesignData!.DesignSemantics.Requirements.SingleOrDefault(x => x.Id == replaces && x.Active)
                        ?? throw new InvalidDataException("REQUIREMENT_VERSION_CONFLICT");
            var replaced = CadDesignRecordService.ReplaceRequirement(
                captured,
                replaces,
                requirement with
                {
                    Kind = prior.Kind,
                    Priority = prior.Priority,
                    VerificationPolicyId = prior.VerificationPolicyId
                });
            return LinkRequirement(replaced, input.Id, requirement.Id);
        }
        var data = captured.DesignData!;
        var semantics = data.DesignSemantics;
        var requirements = semantics.Requirements.Append(requirement).ToArray();
        // checked makes an overflowing revision throw instead of wrapping. For example, revision 4
        // becomes 5, and the active set is rebuilt under revision 5 from every active requirement,
        // including the one just appended.
        var revision = checked(semantics.RequirementRevision + 1);
        var appended = captured with
        {
            DesignData = data with
            {
                DesignSemantics = semantics with
                {
                    Requirements = requirements,
                    RequirementRevision = revision,
                    ActiveRequirementSet = new CadActiveRequirementSet(
                        revision,
                        requirements.Where(x => x.Active).Select(x => x.Id).ToArray())
                }
            }
        };
        return LinkRequirement(appended, input.Id, requirement.Id);
    }

    /// <summary>
    /// Assumptions are marked human, active and version 1, with the recorded input as their only
    /// basis. When replacing, the service's result is returned directly.
    /// </summary>
    public static CadDocument Assumption(CadDocument document, string text, string? replaces = null)
    {
        var input = Input(text);
        var captured = CadDesignRecordService.RecordInput(document, input);
        var assumption = new CadDesignAssumption(Guid.NewGuid().ToString("N"), input.Text, "human", 1)
        {
            BasisIds = [input.Id],
            Active = true
        };
        if (replaces is not null)
            return CadDesignRecordService.ReplaceAssumption(captured, replaces, assumption);
        var data = captured.DesignData!;
        return Valid(captured with
        {
            DesignData = data with
            {
                DesignSemantics = data.DesignSemantics with
                {
                    Assumptions = [.. data.DesignSemantics.Assumptions, assumption]
                }
            }
        });
    }

    /// <summary>
    /// Overwrites DesignBrief with the trimmed text, so a later call replaces the earlier brief
    /// instead of adding to it.
    /// </summary>
    public static CadDocument Context(CadDocument document, string text)
    {
        var captured = CadDesignRecordService.RecordInput(document, Input(text));
        var data = captured.DesignData!;
        return Valid(captured with
        {
            DesignData = data with
            {
                AiContext = data.AiContext with { DesignBrief = text.Trim() }
            }
        });
    }

    /// <summary>
    /// No input is recorded here. A single dimension.v1 goal is built from the active requirement
    /// and evaluated against the snapshot, and the requirement's Kind and Priority fall back to
    /// acceptance and 50 when absent.
    /// </summary>
    public static CadDocument Measure(CadProjectSnapshot snapshot, string requirementId, string target, string unit,
        double expected, double tolerance, CancellationToken cancellationToken = default)
    {
        // NaN, infinities and negative tolerances are rejected, but a tolerance of exactly zero is
        // allowed.
        if (!double.IsFinite(expected) || !double.IsFinite(tolerance) || tolerance < 0)
            throw new InvalidDataException("PARAMETER_INVALID");
        var data = snapshot.Document.DesignData ?? new CadDesignArchiveData();
        var requirement = data.DesignSemantics.Requirements.SingleOrDefault(x => x.Id == requirementId && x.Active)
                          ?? throw new InvalidDataException("REQUIREMENT_VERSION_CONFLICT");
        var goal = new CadTaskGoal(
            Guid.NewGuid().ToString("N"),
            requirement.Id,
            requirement.SourceInputId,
            requirement.Text,
            requirement.Kind ?? "acceptance",
            requirement.Priority ?? 50,
            "dimension.v1",
            target,
            unit,
            expected,
            tolerance);
        var validation = CadDesignDimensionValidation.Evaluate(
            snapshot,
            new CadGoalSet(1, [goal]),
            cancellationToken);
        // Forces SchemaVersion to 2 and appends the result after any earlier validations.
        return Valid(snapshot.Document with
        {
            DesignData = data with
            {
                SchemaVersion = 2,
                Validation = [.. data.Validation, validation]
            }
        });
    }

    public static CadDocument Review(CadProjectSnapshot snapshot, string taskId, bool accepted)
    {
        // A read-only snapshot aborts with its own reason as the message.
        if (snapshot.ReadOnlyReason is not null) throw new InvalidOperationException(snapshot.ReadOnlyReason);
        var data = snapshot.Document.DesignData ?? throw new InvalidDataException("RESULT_TASK_MISSING");
        // Needs exactly one task with this id whose output is generated. Missing design data, a
        // null task list or no match all give RESULT_TASK_MISSING.
        var task = data.Tasks?.SingleOrDefault(x => x.TaskId == taskId && x.OutputStatus == "generated")
                   ?? throw new InvalidDataException("RESULT_TASK_MISSING");
        // The serialized reference records which task, project and revision the decision applies
        // to, and whether it was accepted.
        var reference = JsonSerializer.Serialize(new { taskId, projectId = snapshot.Document.ProjectId, revision = snapshot.Document.Revision, accepted });
        var configuration = CadDesignRecordService.Configuration("human-review", "1", "human_acceptance.v1", null, reference);
        // The decision maps to pass or fail. Each requirement behind the task's goals is listed
        // once, with duplicates removed by ordinal comparison.
        var validation = CadDesignRecordService.BindValidation(
            snapshot,
            Guid.NewGuid().ToString("N"),
            "human_acceptance",
            "1",
            accepted ? "pass" : "fail",
            "human",
            task.GoalSet,
            configuration,
            [],
            [],
            task.GoalSet.Goals.Select(x => x.RequirementId).Distinct(StringComparer.Ordinal).ToArray());
        return Valid(snapshot.Document with
        {
            DesignData = data with { Validation = [.. data.Validation, validation] }
        });
    }

    private static CadDocument LinkRequirement(CadDocument document, string inputId, string requirementId)
    {
        var data = document.DesignData!;
        return Valid(document with
        {
            DesignData = data with
            {
                AiContext = data.AiContext with
                {
                    RequirementLinks = [.. data.AiContext.RequirementLinks, new CadDesignRequirementLink(inputId, requirementId)]
                }
            }
        });
    }

    private static CadDesignInput Input(string text)
    {
        // Null, empty or whitespace-only text is rejected. The length limit is checked before
        // trimming, so 32,760 characters of text plus 20 spaces of padding still fail.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 32768) throw new InvalidDataException("INPUT_INVALID");
        return new CadDesignInput(Guid.NewGuid().ToString("N"), text.Trim(), [], "human") { Kind = "instruction" };
    }

    private static CadDocument Valid(CadDocument document)
    {
        CadDesignArchiveContract.Validate(document, false);
        return document;
    }
}
