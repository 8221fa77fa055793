/*
 * Changes one procedural parameter of a CAD document and returns the resulting document with the
 * old value, the new value, whether geometry changed and an effect status. The SetAsync overloads
 * all lead into SetCoreAsync. SetInterfaceAsync writes through a parameter's declared interface
 * when that interface names both a write operation and a target, and otherwise falls back to
 * SetAsync. SetCoreAsync applies the edit as a human patch when the parameter has patch targets;
 * otherwise it replaces the program values and rebuilds the document with the procedural
 * evaluator. Refused edits throw with a user-facing message.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Procedural;

public static class CadDesignParameterEditor
{
    /// <summary>
    /// Writes through the parameter's interface card. If the card has no write operation or no
    /// declared target, the call is handed to SetAsync and gets its full checks. Otherwise one
    /// change is built for the single target whose feature, object and property path match the
    /// declaration, and it runs as a human patch.
    /// </summary>
    public static async Task<CadDesignParameterEditResult> SetInterfaceAsync(
        CadDocument document, string parameterId, double value,
        CadDesignExecutors? executors = null,
        CancellationToken cancellationToken = default)
    {
        var capabilities = CadDesignCapabilities.Create("parameter-editor", "candidate",
            executors, null);
        // SingleOrDefault throws if two cards share the id. A missing card is reported as an
        // invalidated parameter binding.
        var card = CadDesignParameterCard.Resolve(document, capabilities).SingleOrDefault(x =>
                x.Definition.Id == parameterId)
            ?? throw new InvalidOperationException("参数绑定已失效。");
        if (!card.CanWriteValue)
        {
            throw new InvalidOperationException(card.DisabledReason ??
                "请使用参数写入方式选择清除或重新绑定操作。");
        }
        // NaN and infinities fail IsFinite. The bounds are inclusive: with a range of 0 to 10, 10
        // is accepted and 10.0001 is rejected.
        if (!double.IsFinite(value) || value < card.Definition.Minimum ||
            value > card.Definition.Maximum)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }
        if (card.Interface?.WriteOperation is not { } operation ||
            card.Interface.Target is not { } declared)
        {
            return await SetAsync(document, parameterId, value, executors, cancellationToken)
                .ConfigureAwait(false);
        }
        // Single throws unless exactly one patch target matches all three declared coordinates.
        var target = CadDesignPatchFactory.Targets(document, parameterId)
            .Single(x => x.FeatureId == declared.FeatureId &&
                x.ObjectId == declared.ObjectId &&
                x.PropertyPath == declared.PropertyPath);
        // The override policy falls back to "preserve" when the interface does not give one.
        var change = CadDesignPatchFactory.Change(document, parameterId, target, operation,
            value, null, card.Interface.OverridePolicy ?? "preserve");
        // The patch is built from this snapshot, and the executor receives the same snapshot
        // together with the patch's own authorization and hashes, so both work from one baseline.
        var before = CadProjectSnapshot.CreateCompatibility(document);
        var patch = CadDesignPatchFactory.ForHuman(before, [change], capabilities,
            "User parameter interface edit");
        var result = await CadDesignPatchExecutor.ExecuteAsync(before, patch,
            patch.Authorization, capabilities, patch.GoalSetHash, patch.AssumptionSetHash,
            executors, cancellationToken).ConfigureAwait(false);
        // The new value is read back from the resulting document rather than echoed from the
        // request. The reported value is therefore what the program resolves to after the
        // operation.
        return new CadDesignParameterEditResult(result.Document,
            card.SourceValue.Value, Read(result.Document, parameterId),
            result.GeometryChanged, result.Changes.Single().EffectStatus);
    }

    /// <summary>
    /// Resolves every program parameter through the procedural graph and returns the requested one.
    /// It throws if the document has no procedural state or the id does not resolve.
    /// </summary>
    public static double Read(CadDocument document, string parameterId)
    {
        ArgumentNullException.ThrowIfNull(document);
        var state = document.Procedural ?? throw new InvalidOperationException("当前工程没有可编辑程序参数。");
        return CadProceduralGraph.ResolveParameters(state.Program).TryGetValue(parameterId, out var value)
            ? value
            : throw new InvalidOperationException("参数绑定已失效。");
    }

    /// <summary>
    /// The null cast selects the overload that takes a CadDesignExecutors bundle.
    /// </summary>
    public static Task<CadDesignParameterEditResult> SetAsync(CadDocument document, string parameterId,
        double value, CancellationToken cancellationToken = default) =>
        SetAsync(document, parameterId, value, (CadDesignExecutors?)null, cancellationToken);

    /// <summary>
    /// Overload taking separate executors; it passes no advanced executor.
    /// </summary>
    public static Task<CadDesignParameterEditResult> SetAsync(
        CadDocument document,
        string parameterId,
        double value,
        CadOperationBooleanExecutor? booleanExecutor,
        CadOperationProfileExecutor? profileExecutor,
        string environmentFingerprint,
        CancellationToken cancellationToken = default)
    {
        return SetCommonAsync(document, parameterId, value, booleanExecutor, profileExecutor,
            environmentFingerprint, null, cancellationToken);
    }

    public static Task<CadDesignParameterEditResult> SetCommonAsync(
        CadDocument document,
        string parameterId,
        double value,
        CadOperationBooleanExecutor? booleanExecutor,
        CadOperationProfileExecutor? profileExecutor,
        string environmentFingerprint,
        CadOperationAdvancedExecutor? advancedExecutor,
        CancellationToken cancellationToken = default)
    {
        // If the document has no procedural state, the left side is null, so any non-null
        // fingerprint is rejected here as an environment mismatch.
        if (document.Procedural?.EnvironmentFingerprint != environmentFingerprint)
        {
            throw new InvalidOperationException("重建环境与当前参数源不一致。");
        }
        return SetAsync(document, parameterId, value,
            new CadDesignExecutors(booleanExecutor, profileExecutor, advancedExecutor),
            cancellationToken);
    }

    /// <summary>
    /// Runs SetCoreAsync and turns an InvalidDataException whose message starts with
    /// CONSTRAINT_VIOLATION (case-sensitive, ordinal) into an InvalidOperationException about
    /// locked or unauthorized dependencies. The original exception is kept as the inner exception;
    /// all other exceptions pass through unchanged.
    /// </summary>
    public static async Task<CadDesignParameterEditResult> SetAsync(
        CadDocument document,
        string parameterId,
        double value,
        CadDesignExecutors? executors,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await SetCoreAsync(document, parameterId, value, executors, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (InvalidDataException exception) when (exception.Message.StartsWith("CONSTRAINT_VIOLATION",
            StringComparison.Ordinal))
        {
            throw new InvalidOperationException("参数修改触及锁定内容或未授权的依赖范围。", exception);
        }
    }

    private static async Task<CadDesignParameterEditResult> SetCoreAsync(
        CadDocument document,
        string parameterId,
        double value,
        CadDesignExecutors? executors,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        cancellationToken.ThrowIfCancellationRequested();
        var state = document.Procedural ??
            throw new InvalidOperationException("当前工程没有可编辑程序参数。");
        // A read-only reason is thrown as the message itself, so no edit proceeds on such a state.
        if (state.ReadOnlyReason is not null)
        {
            throw new InvalidOperationException(state.ReadOnlyReason);
        }
        var definition = state.Program.Parameters.SingleOrDefault(x => x.Id == parameterId) ??
            throw new InvalidOperationException("参数绑定已失效。");
        if (!double.IsFinite(value) || value < definition.Minimum || value > definition.Maximum)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "参数超出允许范围。");
        }
        // Every public interface binding for this parameter must also contain the value, so the
        // narrowest range wins. With a program range of 0 to 100 and an interface range of 10 to
        // 50, a value of 60 is rejected here.
        if (document.DesignData is { } exposedData &&
            exposedData.DesignSemantics.ParameterInterfaces.Any(binding =>
                binding.ParameterId == parameterId &&
                (value < binding.Minimum || value > binding.Maximum)))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "参数超出公开接口允许范围。");
        }
        // Active != false treats a null Active as active. Any active constraint on this parameter
        // with a different value blocks the edit; an equal value is exact double equality and
        // passes.
        if (document.DesignData?.DesignSemantics.Constraints.Any(x => x.Active != false &&
            x.ParameterId == parameterId && x.Value != value) is true)
        {
            throw new InvalidOperationException("此参数有用户设定的长期锁定，请先明确解除锁定。");
        }
        var sourceValue = Read(document, parameterId);
        // A no-op edit returns the same document with "unchanged", and nothing is rebuilt.
        if (sourceValue == value)
        {
            return new CadDesignParameterEditResult(document, sourceValue, value, false, "unchanged");
        }
        var capabilities = CadDesignCapabilities.Create("parameter-editor", "candidate",
            executors, null);
        var targets = CadDesignPatchFactory.Targets(document, parameterId);
        if (targets.Count > 0)
        {
            // Every target receives a set_source_parameter change with the "preserve" policy.
            var changes = targets.Select(target => CadDesignPatchFactory.Change(document, parameterId,
                target, "set_source_parameter", value, null, "preserve")).ToArray();
            var before = CadProjectSnapshot.CreateCompatibility(document);
            var patch = CadDesignPatchFactory.ForHuman(before, changes, capabilities,
                "User source parameter edit");
            var result = await CadDesignPatchExecutor.ExecuteAsync(before, patch,
                patch.Authorization, capabilities, patch.GoalSetHash,
                patch.AssumptionSetHash, executors, cancellationToken)
                .ConfigureAwait(false);
            // A patch that is masked by an override on any target, or that changes no geometry, is
            // rejected rather than reported as effective.
            if (result.Changes.Any(x => x.EffectStatus == "masked_by_override") ||
                !result.GeometryChanged)
            {
                throw new InvalidOperationException("源参数被覆盖或未改变实际模型，请使用明确的覆盖编辑入口。");
            }
            RequireLockedContentPreserved(document, result.Document);
            return new CadDesignParameterEditResult(result.Document, sourceValue, value,
                result.GeometryChanged, "effective");
        }
        // The values are copied with an ordinal comparer and a record copy is made of the program,
        // so the state held by the document is left untouched.
        var values = new Dictionary<string, double>(state.Program.Values, StringComparer.Ordinal)
        {
            [parameterId] = value
        };
        var updatedProgram = state.Program with { Values = values };
        CadDesignCapabilities.RequireRebuild(updatedProgram, capabilities, null);
        // Evaluates the base document with the new values and the existing state, including any
        // direct edits.
        var editedEvaluation = await CadProceduralEvaluator.EvaluateAsync(
            state.BaseDocument, updatedProgram, state,
            executors?.Boolean, executors?.Profile, state.EnvironmentFingerprint, executors?.Advanced,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // Identical fingerprints mean the edit had no visible effect anywhere in the document.
        if (CadProceduralEvaluator.DocumentFingerprint(document) ==
            CadProceduralEvaluator.DocumentFingerprint(editedEvaluation.Document))
        {
            throw new InvalidOperationException("参数修改未改变实际模型，可能被直接编辑覆盖；请修改实际覆盖或检查参数绑定。");
        }
        // Finds partial masking by direct edits. Both evaluations drop the direct edits, one with
        // the old values and one with the new ones, so they show what the parameter alone moves.
        // An edit is flagged when a path it overrides moves in the source-only pair but stays the
        // same between the current document and the edited result. Example: the parameter moves X
        // from 0 to 5, but an override keeps X at 3 both before and after, so the edit is
        // rejected.
        if (state.DirectEdits is { Count: > 0 })
        {
            var sourceOnly = state with { DirectEdits = null };
            var sourceOnlyEvaluation = await CadProceduralEvaluator.EvaluateAsync(
                state.BaseDocument, state.Program, sourceOnly,
                executors?.Boolean, executors?.Profile, state.EnvironmentFingerprint, executors?.Advanced,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            var finalEvaluation = await CadProceduralEvaluator.EvaluateAsync(
                state.BaseDocument, updatedProgram, sourceOnly,
                executors?.Boolean, executors?.Profile, state.EnvironmentFingerprint, executors?.Advanced,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            foreach (var edit in state.DirectEdits)
            {
                var oldObject = sourceOnlyEvaluation.Document.Objects.SingleOrDefault(x =>
                    x.Id == edit.ObjectId);
                var newObject = finalEvaluation.Document.Objects.SingleOrDefault(x =>
                    x.Id == edit.ObjectId);
                var beforeObject = document.Objects.SingleOrDefault(x => x.Id == edit.ObjectId);
                var afterObject = editedEvaluation.Document.Objects.SingleOrDefault(x =>
                    x.Id == edit.ObjectId);
                // An object missing from any of the four documents is skipped for this check.
                if (oldObject is not null && newObject is not null && beforeObject is not null &&
                    afterObject is not null &&
                    CadTransformProperty.Paths.Any(path =>
                        CadTransformProperty.Override(edit, path).HasValue &&
                        CadTransformProperty.Read(oldObject, path) !=
                            CadTransformProperty.Read(newObject, path) &&
                        CadTransformProperty.Read(beforeObject, path) ==
                            CadTransformProperty.Read(afterObject, path)))
                {
                    throw new InvalidOperationException("源参数在部分目标上被直接覆盖遮蔽；请明确修改实际覆盖。");
                }
            }
        }
        RequireLockedContentPreserved(document, editedEvaluation.Document);
        // The caller's design data and revision are kept instead of whatever the evaluator
        // produced. The commit guard then validates the result against a baseline captured from
        // the original document.
        var committed = editedEvaluation.Document with
        {
            DesignData = document.DesignData,
            Revision = document.Revision
        };
        var guarded = CadDesignCommitGuard.Validate(
            document, committed, CadCommitBaseline.Capture(document), "human");
        return new CadDesignParameterEditResult(
            guarded, sourceValue, value, true, "effective");
    }

    /// <summary>
    /// Protects locked objects and every member of a locked group. Each protected object must still
    /// exist with an identical JSON hash, and the groups that touch protected ids must be
    /// unchanged.
    /// </summary>
    private static void RequireLockedContentPreserved(CadDocument before, CadDocument after)
    {
        var protectedIds = before.Objects
            .Where(item => item.IsLocked).Select(item => item.Id)
            .Concat(before.Groups.Where(group => group.IsLocked)
                .SelectMany(group => group.MemberObjectIds))
            .ToHashSet();
        if (protectedIds.Count == 0) return;
        // ToDictionary throws if the rebuilt document contains duplicate object ids.
        var afterObjects = after.Objects.ToDictionary(item => item.Id);
        foreach (var item in before.Objects.Where(item => protectedIds.Contains(item.Id)))
        {
            if (!afterObjects.TryGetValue(item.Id, out var replacement) ||
                CadProceduralGraph.HashJson(item) != CadProceduralGraph.HashJson(replacement))
            {
                throw new InvalidOperationException("参数重算将改变锁定对象或锁定组成员。");
            }
        }
        // Sorting groups by id and members within each group makes the hash independent of order:
        // members [b, a] and [a, b] hash the same. Adding a protected object to a group or
        // removing one still changes the hash.
        static CadGroup[] ProtectedGroups(CadDocument document, HashSet<Guid> ids)
            => document.Groups.Where(group => group.MemberObjectIds.Any(ids.Contains))
                .OrderBy(group => group.Id)
                .Select(group => group with { MemberObjectIds = [.. group.MemberObjectIds.Order()] })
                .ToArray();
        if (CadProceduralGraph.HashJson(ProtectedGroups(before, protectedIds)) !=
            CadProceduralGraph.HashJson(ProtectedGroups(after, protectedIds)))
        {
            throw new InvalidOperationException("参数重算将改变锁定内容的逻辑组关系。");
        }
    }
}
