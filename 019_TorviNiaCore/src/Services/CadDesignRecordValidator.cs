/*
 * Checks a CAD document's design record for internal consistency and throws InvalidDataException
 * at the first broken rule. It returns quietly when the document has no design data. Validate
 * walks the record in a fixed order: schema gate, requirements, constraints, assumptions,
 * parameter interfaces, inputs, AI context, tasks, retention, validation entries, then a size
 * budget. Source-input and requirement ids are gathered first so later sections can check
 * references against them. Target, Unique and Fail are shared helpers, and snapshot, receipt,
 * action and patch checks are handed to CadAssistedOutputValidator.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Services;

public static class CadDesignRecordValidator
{
    /// <summary>
    /// The mobile flag only changes the final size budget, which is 2 MiB instead of 8 MiB.
    /// </summary>
    public static void Validate(CadDocument document, bool mobile = false)
    {
        var data = document.DesignData;
        if (data is null) return;
        var semantics = data.DesignSemantics;
        // Ordinal sets compare ids case-sensitively, so "A" and "a" count as different ids.
        var inputs = data.SourceInputs.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        var requirements = semantics.Requirements.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        // A schema version 1 record may carry none of the v2-only sections: AI context, tasks,
        // retention or an active requirement set.
        if (data.SchemaVersion == 1 && (data.AiContext is not null || data.Tasks is not null
            || data.Retention is not null || semantics.ActiveRequirementSet is not null))
            Fail("完整设计记录必须声明 archive v2。");
        foreach (var item in semantics.Requirements)
        {
            // Priority must be in 0..100 inclusive, and Kind and Status may be null. When Status
            // is set, Active must equal Status == "active", so a "superseded" requirement marked
            // Active fails.
            if (item.Priority is < 0 or > 100 || item.Kind is not (null or "acceptance" or "preference")
                || item.Status is not (null or "active" or "superseded" or "withdrawn")
                || item.Status is not null && item.Active != (item.Status == "active")) Fail("要求状态、类型或优先级无效。");
        }
        var active = semantics.ActiveRequirementSet;
        // The active set's version must equal RequirementRevision, its ids must be distinct, and
        // it must name exactly the requirements flagged Active. With a active and b inactive, only
        // ["a"] passes, and ["a","a"] fails the duplicate count.
        if (active is not null && (active.RequirementIds is null || active.Version != semantics.RequirementRevision
            || active.RequirementIds.Distinct(StringComparer.Ordinal).Count() != active.RequirementIds.Length
            || !active.RequirementIds.ToHashSet(StringComparer.Ordinal).SetEquals(
                semantics.Requirements.Where(x => x.Active).Select(x => x.Id)))) Fail("有效要求集合与权威要求不一致。");
        foreach (var item in semantics.Constraints)
        {
            // A superseded constraint must be a different, inactive constraint with a lower
            // version, and a missing version counts as 1. If both versions are null, 1 < 1 is
            // false, so the check fails.
            if (item.Version is < 1 || item.Unit is not (null or "mm" or "deg" or "count" or "ratio")
                || item.Supersedes is not null && (item.Supersedes == item.Id
                    || !semantics.Constraints.Any(x => x.Id == item.Supersedes && x.Active == false && x.Version.GetValueOrDefault(1) < item.Version.GetValueOrDefault(1)))) Fail("约束版本或替代关系无效。");
            // Every constraint that has a target goes through the shared target rules.
            if (item.Target is not null) Target(item.Target);
        }
        foreach (var item in semantics.Assumptions)
        {
            // Each basis id may name either a source input id or a stored asset hash. A superseded
            // assumption must be an inactive one with a lower version.
            if (item.BasisIds?.Any(x => !inputs.Contains(x) && !data.Assets.Any(a => a.Hash == x)) == true
                || item.Supersedes is not null && (item.Supersedes == item.Id
                    || !semantics.Assumptions.Any(x => x.Id == item.Supersedes && x.Active == false && x.Version < item.Version))) Fail("假设依据或替代关系无效。");
        }
        foreach (var item in semantics.ParameterInterfaces)
        {
            if (item.Target is not null) Target(item.Target);
            // Negative infinity is already caught by <= 0, so a Step value only passes if it is
            // positive, finite and not NaN.
            if (item.Step is <= 0 or double.NaN or double.PositiveInfinity
                || item.ValueType is not (null or "length" or "angle" or "integer" or "text" or "enum" or "scalar")) Fail("参数接口类型或步长无效。");
            // The channel is derived from the operation: set_source_parameter requires "source",
            // rebind_parameter requires "binding", and any other listed operation requires
            // "override". Source writes need policy preserve or require_absent, other writes need
            // "explicit", and every write needs a target.
            if (item.WriteOperation is not null
                && (!CadAssistedOutputValidator.ParameterOperations.Contains(item.WriteOperation, StringComparer.Ordinal)
                    || item.WriteChannel != (item.WriteOperation == "set_source_parameter" ? "source"
                        : item.WriteOperation == "rebind_parameter" ? "binding" : "override")
                    || (item.WriteOperation == "set_source_parameter"
                        ? item.OverridePolicy is not ("preserve" or "require_absent")
                        : item.OverridePolicy != "explicit")
                    || item.Target is null)) Fail("参数接口没有唯一明确的写入合同。");
        }
        foreach (var input in data.SourceInputs)
        {
            // A parent input id must name a different input in the same record.
            if (input.ParentInputId is not null && (input.ParentInputId == input.Id || !inputs.Contains(input.ParentInputId))
                || input.Kind is not (null or "instruction" or "feedback" or "import")) Fail("输入来源或父反馈关系无效。");
        }
        if (data.AiContext is { } context)
        {
            // The context must be schema 1 with revision at least 1, with every list present and a
            // brief of at most 32,768 characters. Every input and requirement id it links must
            // exist in the sets built above.
            if (context.SchemaVersion != 1 || context.ContextRevision < 1
                || context.SourceInputIds is null || context.RequirementLinks is null
                || context.ReferenceAssets is null || context.KnownLimitations is null || context.DesignBrief is null
                || context.DesignBrief.Length > 32_768 || context.SourceInputIds.Any(x => !inputs.Contains(x))
                || context.RequirementLinks.Any(x => x is null || !inputs.Contains(x.InputId) || !requirements.Contains(x.RequirementId)))
                Fail("上下文引用不存在或版本无效。");
            // The uniqueness check runs before the loop, so DerivedFromId lookups below resolve
            // against distinct, non-blank ids.
            Unique(context.ReferenceAssets.Select(x => x?.Id));
            foreach (var asset in context.ReferenceAssets)
            {
                if (asset.Length < 0 || asset.SourceKind is not ("user_reference" or "image_observation"
                        or "program_measurement" or "estimate" or "model_assumption")
                    || asset.StorageStatus is not ("embedded" or "external_missing")
                    || asset.DerivedFromId == asset.Id
                    || asset.DerivedFromId is not null && !context.ReferenceAssets.Any(x => x.Id == asset.DerivedFromId)) Fail("参考资料来源关系无效。");
                // An embedded asset counts as saved only if a stored asset matches its hash, its
                // media type and its content length.
                if (asset.StorageStatus == "embedded" && !data.Assets.Any(x => x.Hash == asset.ContentHash
                        && x.MediaType == asset.MediaType && x.Content.Length == asset.Length))
                    Fail("必要参考资产未实际保存。");
                // An asset recorded as externally missing must say where it came from.
                if (asset.StorageStatus == "external_missing" && string.IsNullOrWhiteSpace(asset.ExternalReference))
                    Fail("外部资料缺失必须明确登记来源。");
            }
        }
        var tasks = data.Tasks;
        if (tasks is not null)
        {
            // Task ids follow the same rules as reference asset ids: non-blank, at most 128
            // characters and distinct.
            Unique(tasks.Select(x => x?.TaskId));
            foreach (var task in tasks)
            {
                // Only assisted-output tasks with human-feedback review and no quality review are
                // accepted. Each task may have at most one attempt, and zero attempts is allowed.
                if (task.Mode != "assisted_output" || task.ReviewPolicy != "human_feedback"
                    || task.QualityReviewStatus != "not_performed"
                    || task.SourceInputIds is null || task.SourceInputIds.Any(x => !inputs.Contains(x))
                    || task.Attempts is null || task.Attempts.Length > 1 || task.UnverifiedItems is null
                    || task.ParentTaskId == task.TaskId || string.IsNullOrWhiteSpace(task.StopReason)
                    || task.GoalSet is null || task.AssumptionSet is null) Fail("任务记录不是已支持的单构建真实过程。");
                CadAssistedOutputValidator.Snapshot(task.Baseline);
                if (task.Usage is not null)
                {
                    // At most one usage entry is allowed, and token counts must be in
                    // 0..int.MaxValue. The duration must be present and non-negative. Estimated
                    // must equal Usage == "estimated", so "exact" with Estimated true fails.
                    if (task.Usage.Length > 1 || task.Usage.Any(x => x is null || x.ModelCallId is "" or null
                            || x.InputTokens is < 0 or > int.MaxValue || x.OutputTokens is < 0 or > int.MaxValue
                            || x.DurationMs is < 0 or null || x.Usage is not ("exact" or "estimated" or "unavailable")
                            || x.Estimated != (x.Usage == "estimated")))
                        Fail("调用记录必须保留真实或明确估算的用量。");
                }
                foreach (var attempt in task.Attempts)
                {
                    // Each attempt must be round 1 and mirror its receipt's job id, candidate,
                    // execution status and resulting content hash. The job id must equal the task
                    // id.
                    if (attempt is null || attempt.Receipt is null || attempt.RoundIndex != 1 || attempt.Receipt.JobId != task.TaskId
                        || attempt.CandidateId != attempt.Receipt.CandidateId || attempt.BuildStatus != attempt.Receipt.ExecutionStatus
                        || attempt.AfterHash != attempt.Receipt.CandidateContentHash) Fail("构建记录与实际回执不一致。");
                    CadAssistedOutputValidator.Validate(attempt.Receipt);
                    if (attempt.Action is { } action)
                    {
                        CadAssistedOutputValidator.Validate(action);
                        // An action recorded with an attempt must point to the same job, action,
                        // candidate and parameter hash as that attempt's receipt.
                        if (action.JobId != task.TaskId || action.ActionId != attempt.Receipt.ActionId
                            || action.CandidateId != attempt.CandidateId || action.ParametersHash != attempt.Receipt.ParametersHash)
                            Fail("历史动作与实际构建回执不一致。");
                    }
                    if (attempt.Patch is { } patch) CadAssistedOutputValidator.Validate(patch);
                }
                // A selected candidate must belong to an attempt whose build status is
                // "succeeded".
                if (task.SelectedCandidateId is { } selected && !task.Attempts.Any(x => x.CandidateId == selected
                        && x.BuildStatus == "succeeded")) Fail("不能把失败或未执行候选写为选中结果。");
            }
        }
        if (data.Retention is { } retention)
        {
            // Completeness must equal HistoryCoverage, every snapshot ref must name a checkpoint
            // and every retained hash must name an asset. "checkpointed" also needs at least one
            // snapshot and no missing ranges. Without a retention block, only "summary" coverage
            // is accepted.
            if (retention.Completeness != data.HistoryCoverage || retention.MissingRanges is null
                || retention.SnapshotRefs is null || retention.RetainedResourceHashes is null
                || retention.SnapshotRefs.Any(x => !data.Checkpoints.Any(c => c.Id == x))
                || retention.RetainedResourceHashes.Any(x => !data.Assets.Any(a => a.Hash == x))
                || retention.Completeness == "checkpointed"
                    && (retention.SnapshotRefs.Length == 0 || retention.MissingRanges.Length != 0))
                Fail("历史保留范围缺少承诺的实际材料。");
        }
        else if (data.HistoryCoverage != "summary") Fail("非摘要历史必须声明完整性范围。");
        foreach (var item in data.Validation)
        {
            if (item.EvidenceJson is { } evidenceJson)
            {
                // The limit is 262,144 UTF-16 characters and is checked before parsing.
                if (evidenceJson.Length > 262_144) Fail("验证证据超过预算。");
                // Parsing only confirms the evidence is well-formed JSON, and a malformed text
                // throws JsonException; the document is disposed at the end of the block.
                using var evidence = JsonDocument.Parse(evidenceJson);
                // The hash is taken over the raw UTF-8 bytes, so any whitespace change in the
                // evidence text changes the digest it must match.
                if (!item.EvidenceHashes.Contains(CadDesignArchiveContract.Hash(System.Text.Encoding.UTF8.GetBytes(evidenceJson)),
                        StringComparer.Ordinal)) Fail("验证证据正文与摘要不一致。");
            }
            if (item.GoalSet is { } goalSet && item.GoalSetHash != CadDesignHashes.GoalSet(goalSet)) Fail("验证目标摘要不一致。");
            if (item.Configuration is { } config)
            {
                // Unlike the evidence, the configuration is hashed from its parsed root element
                // under the label "validation-config", through CadCanonicalJson.Hash.
                using var configuration = JsonDocument.Parse(config.ConfigurationJson);
                if (config.ConfigurationHash != CadCanonicalJson.Hash("validation-config", configuration.RootElement)
                    || string.IsNullOrWhiteSpace(config.AlgorithmId) || string.IsNullOrWhiteSpace(config.AlgorithmVersion)
                    || string.IsNullOrWhiteSpace(config.RuleVersion)) Fail("验证配置身份或摘要无效。");
            }
            // Each measurement needs a target and a unit, and any values it has must be finite. A
            // tolerance must also be non-negative.
            if (item.Measurements is not null && item.Measurements.Any(x => x is null
                || string.IsNullOrWhiteSpace(x.TargetRef) || string.IsNullOrWhiteSpace(x.Unit)
                || x.Actual is not null && !double.IsFinite(x.Actual.Value) || x.Expected is not null && !double.IsFinite(x.Expected.Value)
                || x.Tolerance is not null && (!double.IsFinite(x.Tolerance.Value) || x.Tolerance < 0))) Fail("测量值或容差无效。");
            // A program "pass" needs at least one measurement, and every one must be complete,
            // program-measured and within tolerance. Actual 10.04 against expected 10 with
            // tolerance 0.05 passes, while 10.06 fails.
            if (item.Configuration is not null && item.Actor == "program" && item.Status == "pass"
                && !(item.Measurements is { Length: > 0 }
                    && item.Measurements.All(x => x.Actual is not null && x.Expected is not null && x.Tolerance is not null
                        && x.Coverage == "complete" && x.Source == "program_measurement"
                        && Math.Abs(x.Actual.Value - x.Expected.Value) <= x.Tolerance.Value)))
                Fail("程序检查没有全部满足的真实测量，不能记录 pass。");
        }
        // Only the AI context, tasks and retention sections count toward the budget, which is
        // 2×1024×1024 = 2,097,152 on mobile and 8,388,608 otherwise.
        if (CadCanonicalJson.Write(new { data.AiContext, data.Tasks, data.Retention }).Length > (mobile ? 2 : 8) * 1024 * 1024)
            Fail("完整设计记录超过宿主预算，不允许静默删减。");
    }
    /// <summary>
    /// The property path must be a known transform path. Paths starting "transform.size." need the
    /// "object_local" frame and all others need "design_world", so "transform.size.x" with
    /// "design_world" fails.
    /// </summary>
    private static void Target(CadDesignParameterTarget target)
    {
        if (target.ObjectId == Guid.Empty || string.IsNullOrWhiteSpace(target.FeatureId)
            || !CadTransformProperty.Paths.Contains(target.PropertyPath, StringComparer.Ordinal)
            || target.CoordinateFrame != (target.PropertyPath.StartsWith("transform.size.", StringComparison.Ordinal)
                ? "object_local" : "design_world")) Fail("稳定参数目标无效。");
    }
    /// <summary>
    /// Null, blank or over-128-character ids fail, and so does any id seen twice under ordinal
    /// comparison.
    /// </summary>
    private static void Unique(IEnumerable<string?> ids)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > 128 || !seen.Add(id)) Fail("记录身份无效。");
        }
    }
    /// <summary>
    /// DoesNotReturn tells flow analysis that code after a Fail call is not reached.
    /// </summary>
    [DoesNotReturn]
    private static void Fail(string message) => throw new InvalidDataException(message);
}
