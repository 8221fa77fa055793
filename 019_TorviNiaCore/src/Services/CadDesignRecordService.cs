/*
 * Builds and checks append-only, versioned edits to a CAD design archive. Requirements,
 * assumptions and constraints are not removed by these edits: a change deactivates the old record
 * and appends a successor with version plus one and Supersedes pointing at the old Id. Most
 * writers copy the immutable document with `with`, set SchemaVersion to 2 and run
 * CadDesignArchiveContract.Validate before returning; ReplaceConstraints returns its copy without
 * that call. ValidateHumanProjection applies the same succession rules to a whole candidate
 * archive against a baseline. Records are compared through Same, which hashes their canonical
 * JSON.
 */
using System.Text;
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Services;

/// <summary>
/// 保存单个人工设计操作导致的 strict v2 记录增量。它只检查字段契约，
/// 不把候选状态解释成成功状态。
/// </summary>
public static class CadDesignRecordService
{
    /// <summary>校验候选人工设计文档相对基线只发生合法人类授权变更。</summary>
    /// <remarks>事项要求和假设只能版本化替代；约束、导入和模板来源保持原样；
    /// 历史记录不可变；执行运行事实保持原样。</remarks>
    public static void ValidateHumanProjection(CadDesignArchiveData baseline, CadDesignArchiveData candidate)
    {
        // A null baseline or candidate is treated as an empty archive.
        var before = baseline ?? new(); var after = candidate ?? new();
        // The baseline's SchemaVersion and semantics are copied into the candidate so that only
        // the remaining archive fields are compared; any difference there, such as an added source
        // input, is rejected.
        if (!Same(before, after with { SchemaVersion = before.SchemaVersion, DesignSemantics = before.DesignSemantics }))
            throw new InvalidDataException("CONSTRAINT_VIOLATION: archived facts");
        var old = before.DesignSemantics; var next = after.DesignSemantics;
        foreach (var item in old.EntitySemantics)
        {
            // SingleOrDefault also throws InvalidOperationException if the candidate holds two
            // records with the same Id.
            var value = next.EntitySemantics.SingleOrDefault(x => x.Id == item.Id) ?? throw new InvalidDataException("SEMANTIC_RECORD_REMOVED");
            // An edited record must carry exactly the old version plus one, and a missing old
            // version counts as 1: an unversioned record that is edited must arrive as version 2.
            // checked makes an overflow throw.
            if (!Same(item, value) && value.Version != checked(item.Version.GetValueOrDefault(1) + 1)) throw new InvalidDataException("SEMANTIC_VERSION_CONFLICT");
        }
        foreach (var item in old.ParameterInterfaces)
        {
            var value = next.ParameterInterfaces.SingleOrDefault(x => x.Id == item.Id) ?? throw new InvalidDataException("INTERFACE_RECORD_REMOVED");
            if (!Same(item, value) && value.Version != checked(item.Version.GetValueOrDefault(1) + 1)) throw new InvalidDataException("INTERFACE_VERSION_CONFLICT");
        }
        // Constraints, imports and templates must match the baseline exactly, so this projection
        // accepts no edits to them.
        if (!Same(old.Constraints, next.Constraints) || !Same(old.Imports, next.Imports) || !Same(old.Templates, next.Templates))
            throw new InvalidDataException("CONSTRAINT_VIOLATION: locked values or provenance");
        // With changed requirements the revision must rise by exactly one, for example 3 to 4.
        // With unchanged requirements, both the revision and the active set must stay as they
        // were.
        var requirementEdit = !Same(old.Requirements, next.Requirements);
        if ((requirementEdit && next.RequirementRevision != checked(old.RequirementRevision + 1))
            || (!requirementEdit && (next.RequirementRevision != old.RequirementRevision || !Same(old.ActiveRequirementSet, next.ActiveRequirementSet))))
            throw new InvalidDataException("REQUIREMENT_VERSION_CONFLICT");
        foreach (var item in old.Requirements)
        {
            var value = next.Requirements.SingleOrDefault(x => x.Id == item.Id) ?? throw new InvalidDataException("HISTORY_RECORD_REMOVED");
            if (Same(item, value)) continue;
            // The only edit allowed on an existing requirement is retiring it. It must have been
            // active, must now be inactive, and may differ only in Active and Status; any other
            // change sets terminal.
            var terminal = !item.Active || value.Active || !Same(item, value with { Active = item.Active, Status = item.Status });
            if (terminal || value.Status is not ("superseded" or "withdrawn")) throw new InvalidDataException("HISTORY_RECORD_CHANGED");
            // A superseded requirement needs a successor at version plus one with the same stable
            // identity, where StableId falls back to Id.
            if (value.Status == "superseded" && !next.Requirements.Any(x => x.Supersedes == item.Id && x.Version == item.Version + 1 && (x.StableId ?? x.Id) == (item.StableId ?? item.Id)))
                throw new InvalidDataException("REQUIREMENT_VERSION_CONFLICT");
        }
        foreach (var item in old.Assumptions)
        {
            var value = next.Assumptions.SingleOrDefault(x => x.Id == item.Id) ?? throw new InvalidDataException("HISTORY_RECORD_REMOVED");
            if (Same(item, value)) continue;
            // An assumption may only go from active (true or null) to false, with no other field
            // changed.
            if (item.Active is false || value.Active != false || !Same(item, value with { Active = item.Active }))
                throw new InvalidDataException("HISTORY_RECORD_CHANGED");
            // Deactivation alone is not enough, because a successor at version plus one must
            // exist. Assumptions have no withdrawn path.
            if (!next.Assumptions.Any(x => x.Supersedes == item.Id && x.Version == item.Version + 1))
                throw new InvalidDataException("ASSUMPTION_VERSION_CONFLICT");
        }
    }

    /// <summary>返回当前参数对应的稳定约束。锁定写一条新约束版本，
    /// 解除只取消有效约束记录；历史记录保持原样。</summary>
    public static IReadOnlyList<CadDesignConstraint> ParameterConstraints(CadDocument document, string parameterId, bool locked)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Edits are refused when there is no procedural source or when it carries a read-only
        // reason.
        if (document.Procedural is null || document.Procedural.ReadOnlyReason is not null)
            throw new InvalidOperationException("当前参数源不可编辑。");
        // The current parameter value becomes the locked value of any new constraint.
        var value = CadDesignParameterEditor.Read(document, parameterId);
        var existing = document.DesignData?.DesignSemantics.Constraints ?? [];
        // Records with Active null count as active.
        var result = existing.Where(x => x.Active != false).ToList();
        // Returns the active set unchanged when the lock state already matches. For example,
        // locked=true while an active constraint for this parameter exists is a no-op.
        if (locked == result.Any(x => x.ParameterId == parameterId)) return result;
        // Dropping the entry here makes ReplaceConstraints deactivate it, because that method
        // retires every active record missing from the requested set.
        if (!locked) result.RemoveAll(x => x.ParameterId == parameterId);
        else
        {
            // Reuses the stable identity of the highest-version earlier constraint for this
            // parameter, so that ReplaceConstraints chains the new entry after it. A first lock
            // gets a fresh 32-hex-digit GUID.
            var predecessor = existing.Where(x => x.ParameterId == parameterId)
                .OrderByDescending(x => x.Version ?? 1).FirstOrDefault();
            result.Add(new(predecessor?.StableId ?? predecessor?.Id ?? Guid.NewGuid().ToString("N"), parameterId, value, "user", "design", "all_editors"));
        }
        return result;
    }

    /// <summary>把用户编辑面真实约束集合替换回响应式文档。历史约束记录不物理删除。</summary>
    public static CadDesignArchiveData ReplaceConstraints(CadDesignArchiveData data, IReadOnlyList<CadDesignConstraint> requested)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(requested);
        // Rejects null or inactive entries and any two entries that share a stable identity.
        if (requested.Any(x => x is null || x.Active is false) || requested.Select(x => x.StableId ?? x.Id).Distinct(StringComparer.Ordinal).Count() != requested.Count)
            throw new InvalidDataException("用户约束集合身份无效。");
        var constraints = data.DesignSemantics.Constraints.ToList();
        // The active records are copied to an array first because the loop replaces and appends
        // items in the list.
        foreach (var old in constraints.Where(x => x.Active != false).ToArray())
        {
            var value = requested.SingleOrDefault(x => (x.StableId ?? x.Id) == (old.StableId ?? old.Id));
            // Ignoring identity and version fields, a requested entry equal to the old record
            // leaves it as it is.
            if (value is not null && value with { Id = old.Id, StableId = old.StableId, Version = old.Version, Active = old.Active, Supersedes = old.Supersedes } == old)
                continue;
            // The old record is deactivated in place. When it is absent from the request, this
            // alone removes it from the active set.
            constraints[constraints.IndexOf(old)] = old with { Active = false };
            if (value is not null)
                constraints.Add(value with { Id = Guid.NewGuid().ToString("N"), StableId = old.StableId ?? old.Id, Version = old.Version.GetValueOrDefault(1) + 1,
                    Supersedes = old.Id, Active = true });
        }
        // The second pass adds requested entries that still have no active record. These are new
        // identities, or identities whose earlier versions are all inactive.
        foreach (var item in requested)
        {
            var stableId = item.StableId ?? item.Id;
            if (constraints.Any(x => x.Active != false && (x.StableId ?? x.Id) == stableId)) continue;
            var predecessor = constraints.Where(x => (x.StableId ?? x.Id) == stableId).OrderByDescending(x => x.Version ?? 1).FirstOrDefault();
            // A brand-new entry keeps its own Id with version defaulting to 1. A revived identity
            // is chained after its highest earlier version.
            constraints.Add(predecessor is null
                ? item with { Version = item.Version.GetValueOrDefault(1), Active = true }
                : item with { Id = Guid.NewGuid().ToString("N"), StableId = stableId, Version = predecessor.Version.GetValueOrDefault(1) + 1,
                    Supersedes = predecessor.Id, Active = true });
        }
        return data with { SchemaVersion = 2, DesignSemantics = data.DesignSemantics with { Constraints = [.. constraints] } };
    }

    /// <summary>把已登记模型输入作为新的不可变记录写入响应式文档。相同 ID 只能表示同一内容。</summary>
    public static CadDocument RecordInput(CadDocument document, CadDesignInput input, IEnumerable<CadDesignRequirementLink>? links = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(input);
        var data = document.DesignData ?? new CadDesignArchiveData();
        // Recording is idempotent by Id: an input whose canonical hash matches the stored one
        // returns the document unchanged, and any other content under that Id throws.
        var existing = data.SourceInputs.SingleOrDefault(x => x.Id == input.Id);
        if (existing is not null)
        {
            if (CadCanonicalJson.Hash("design-input", existing) != CadCanonicalJson.Hash("design-input", input))
                throw new InvalidDataException("INPUT_ID_CONFLICT");
            return document;
        }
        // A missing context starts at revision 0, so the first recorded input produces revision 1.
        var context = data.AiContext ?? new CadDesignAiContext(1, 0, [], [], "", [], []);
        // New links are appended and duplicates are dropped with the links' default equality.
        var changedContext = context with { ContextRevision = checked(context.ContextRevision + 1), SourceInputIds = [.. context.SourceInputIds, input.Id],
            RequirementLinks = [.. context.RequirementLinks.Concat(links ?? []).Distinct()] };
        var candidate = document with { DesignData = data with { SchemaVersion = 2, SourceInputs = [.. data.SourceInputs, input], AiContext = changedContext } };
        // 文本和上下文关联必须完成于发布前。调用者只获得已验证的新 immutable 文档。
        CadDesignArchiveContract.Validate(candidate, false); return candidate;
    }

    /// <summary>要求一次性版本化替代活动要求；历史记录保留可审计状态。</summary>
    public static CadDocument ReplaceRequirement(CadDocument document, string oldId, CadDesignRequirement replacement)
    {
        var data = document.DesignData ?? throw new InvalidDataException("要求不存在。");
        var semantics = data.DesignSemantics;
        // Only an active record with that Id can be replaced.
        var old = semantics.Requirements.SingleOrDefault(x => x.Id == oldId && x.Active)
            ?? throw new InvalidDataException("当前要求不存在。");
        // The replacement's Id must be unused by every record, active or not.
        if (replacement.Id == oldId || semantics.Requirements.Any(x => x.Id == replacement.Id))
            throw new InvalidDataException("新要求版本必须有独立记录身份。");
        // Any stable identity, version, supersession, active flag or status supplied by the caller
        // is overwritten.
        var next = replacement with { StableId = old.StableId ?? old.Id, Version = checked(old.Version + 1), Supersedes = old.Id, Active = true, Status = "active" };
        var requirements = semantics.Requirements.Select(x => x.Id == oldId ? x with { Active = false, Status = "superseded" } : x).Append(next).ToArray();
        var revision = checked(semantics.RequirementRevision + 1);
        var updated = document with { DesignData = data with { SchemaVersion = 2, DesignSemantics = semantics with {
            Requirements = requirements, RequirementRevision = revision, ActiveRequirementSet = new(revision, requirements.Where(x => x.Active).Select(x => x.Id).ToArray()) } } };
        CadDesignArchiveContract.Validate(updated, false); return updated;
    }

    /// <summary>
    /// Hashes the active assumption set built by Assumptions.
    /// </summary>
    public static string AssumptionsHash(CadDocument document) => CadProtocolHashes.AssumptionSet(Assumptions(document));

    /// <summary>由唯一活动假设 ID、版本和规范值构造该修订显式消费的假设集合。</summary>
    public static CadAssumptionSet Assumptions(CadDocument document) => new(1,
        (document.DesignData?.DesignSemantics.Assumptions ?? [])
            .Where(x => x.Active is not false)
            .Select(x => new CadTaskAssumption(x.Id, x.Version, x.Source, x.Text, x.Value ?? x.Text, x.Unit, x.Supersedes, true))
            .ToArray());

    /// <summary>要求一次性版本化替代活动假设；旧版本保留可审计状态，新绘图必须显式选择新活动集合。</summary>
    public static CadDocument ReplaceAssumption(CadDocument document, string oldId, CadDesignAssumption replacement)
    {
        var data = document.DesignData ?? throw new InvalidDataException("假设不存在。");
        var old = data.DesignSemantics.Assumptions.SingleOrDefault(x => x.Id == oldId && x.Active is not false)
            ?? throw new InvalidDataException("当前假设不存在。");
        if (replacement.Id == oldId || data.DesignSemantics.Assumptions.Any(x => x.Id == replacement.Id))
            throw new InvalidDataException("新假设版本必须有独立身份。");
        // Unlike requirements, the replacement keeps its own StableId and no revision counter is
        // raised.
        var next = replacement with { Version = checked(old.Version + 1), Supersedes = old.Id, Active = true };
        var updated = document with { DesignData = data with { SchemaVersion = 2, DesignSemantics = data.DesignSemantics with {
            Assumptions = data.DesignSemantics.Assumptions.Select(x => x.Id == old.Id ? x with { Active = false } : x).Append(next).ToArray() } } };
        CadDesignArchiveContract.Validate(updated, false); return updated;
    }

    /// <summary>由真实快照、目标变化集合和已登记要求组装不可伪造的验证记录。</summary>
    public static CadDesignValidation BindValidation(CadProjectSnapshot snapshot, string id, string method, string methodVersion, string status, string actor, CadGoalSet goals,
        CadValidationConfiguration configuration, CadValidationMeasurement[] measurements, string[] evidenceHashes, string[] requirementIds)
    {
        // Evidence JSON is skipped only when there are no measurements and the actor is not
        // "human". Otherwise it is the canonical JSON of method, version, actor, status,
        // configuration and measurements.
        var evidenceJson = measurements.Length == 0 && actor != "human" ? null : Encoding.UTF8.GetString(CadCanonicalJson.Write(new
            { method, methodVersion, actor, state = status, configuration, measurements }));
        if (evidenceJson is not null)
            evidenceHashes = [.. evidenceHashes.Append(CadDesignArchiveContract.Hash(Encoding.UTF8.GetBytes(evidenceJson))).Distinct(StringComparer.Ordinal)];
        // Binds the record to the snapshot's content hash and its current requirement revision,
        // which is 0 when there is no design data.
        var validation = new CadDesignValidation(id, method, methodVersion, CadDesignArchiveContract.DesignContentHash(snapshot),
            snapshot.Document.DesignData?.DesignSemantics.RequirementRevision ?? 0, status, actor, evidenceHashes)
        { GoalSet = goals, GoalSetHash = CadDesignHashes.GoalSet(goals), AssumptionSetHash = AssumptionsHash(snapshot.Document), Configuration = configuration,
            Measurements = measurements, RequirementIds = requirementIds, EvidenceJson = evidenceJson };
        var data = snapshot.Document.DesignData ?? new CadDesignArchiveData();
        // The candidate exists only to be validated and is then discarded. The caller receives the
        // validation record and must store it itself.
        var candidate = snapshot.Document with { DesignData = data with { SchemaVersion = 2, Validation = [.. data.Validation, validation] } };
        CadDesignArchiveContract.Validate(candidate, false); return validation;
    }

    public static CadValidationConfiguration Configuration(string algorithmId, string algorithmVersion, string ruleVersion, string modelId, string configurationJson)
    {
        // Invalid JSON throws during parsing. The raw string is kept while the hash is computed
        // over the parsed root element, and the document is disposed after the return value is
        // built.
        using var json = JsonDocument.Parse(configurationJson);
        return new(algorithmId, algorithmVersion, ruleVersion, modelId, configurationJson, CadCanonicalJson.Hash("validation-config", json.RootElement));
    }

    /// <summary>
    /// Values are equal when the hashes of their canonical JSON under a fixed label match, so
    /// serialized content is compared rather than references.
    /// </summary>
    internal static bool Same<T>(T left, T right) => CadCanonicalJson.Hash("human-design-record", left) == CadCanonicalJson.Hash("human-design-record", right);
}
