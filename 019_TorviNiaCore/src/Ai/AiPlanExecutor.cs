/*
 * Turns an AI modeling plan into a previewed CAD edit. The plan is validated against the source
 * document and mapped to CAD operations, with parameter resolution and template expansion for
 * schema 3. It can be cut to the operations covered by the first steps, and is then run by the
 * operation executor. The result is optionally print-checked, compared with the source to find new
 * or changed objects, and packed into an AiPlanPreview.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Printing;

namespace TorviNia.Core.Ai;

/// <summary>
/// Result of one plan run. ExpandedOperationCount is the number of operations actually executed
/// after any step filtering, and optional fields stay null when their input was absent, such as no
/// build volume or a non-V3 schema.
/// </summary>
public sealed record AiPlanPreview(
    CadDocument Document,
    int CreatedCount,
    int ModifiedCount,
    string Summary,
    IReadOnlyList<string> Assumptions,
    IReadOnlyList<string> Warnings,
    PrintCheckResult? PrintCheck = null,
    int ExpandedOperationCount = 0,
    IReadOnlyDictionary<string, double>? ParameterValues = null,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? TemplateExpansion = null,
    IReadOnlyList<AiPlanStepDto>? Steps = null,
    IReadOnlyList<Guid>? AffectedObjectIds = null);

public static class AiPlanExecutor
{
    public static AiPlanPreview Execute(
        CadDocument source,
        string scope,
        AiModelingPlanDto plan,
        string expectedSceneRevision,
        AiBooleanOperationExecutor? booleanExecutor = null,
        BuildVolume? buildVolume = null,
        int schemaVersion = 1,
        IReadOnlyDictionary<string, double>? parameterValues = null,
        AiProfileGeometryExecutor? profileExecutor = null,
        IReadOnlyCollection<string>? enabledOperations = null,
        bool allowDelete = true,
        bool allowWorkplane = true,
        AiSceneContextSnapshot? sceneContext = null,
        int? throughStepIndex = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Validation gets the scene revision, scope and allowed-operation switches, and it runs
        // before any mapping or execution.
        AiPlanValidator.Validate(
            plan,
            expectedSceneRevision,
            source,
            scope,
            schemaVersion,
            enabledOperations,
            allowDelete,
            allowWorkplane,
            sceneContext);
        IReadOnlyList<CadOperation> operations;
        IReadOnlyDictionary<string, double>? resolvedParameters = null;
        IReadOnlyDictionary<string, IReadOnlyList<string>>? templateExpansions = null;
        // Only schema version 3 yields resolved parameter values and a template expansion map.
        // Other versions map plan.Operations directly and leave both null, so step filtering then
        // matches step item ids against operation ids as they are.
        if (schemaVersion == 3)
        {
            var mapped = AiV3PlanMapper.Map(plan, parameterValues);
            operations = mapped.Operations;
            resolvedParameters = mapped.ParameterValues;
            templateExpansions = mapped.TemplateExpansion;
        }
        else
        {
            operations = AiPlanOperationMapper.Map(plan.Operations);
        }

        operations = FilterOperationsThroughStep(
            operations,
            plan.Steps,
            templateExpansions,
            throughStepIndex);
        // A new document is requested only when scope is exactly "newModel", compared with ordinal
        // case. Each optional callback is wrapped in a lambda so the AI delegate can be passed as
        // the executor's callback type, and a null callback stays null.
        var result = CadOperationExecutor.Execute(
            source,
            operations,
            createNewDocument: scope == "newModel",
            booleanExecutor: booleanExecutor is null
                ? null
                : (editor, operation, objectIds) => booleanExecutor(editor, operation, objectIds),
            profileExecutor: profileExecutor is null
                ? null
                : (profile, name, role, transform) => profileExecutor(profile, name, role, transform),
            localReferenceObjectIds: sceneContext?.LocalReferenceObjectIds);
        var printCheck = buildVolume is null
            ? null
            : new PrintCheckService(buildVolume).Check(result.Document);
        // ToDictionary throws if the source holds two objects with the same Id. An object counts
        // as affected when its Id is new or it compares unequal to the source object with that Id.
        // Objects removed by the plan are not listed, because only result objects are scanned.
        var originalById = source.Objects.ToDictionary(item => item.Id);
        var affectedObjectIds = result.Document.Objects
            .Where(item => !originalById.TryGetValue(item.Id, out var original) || original != item)
            .Select(item => item.Id)
            .ToArray();
        return new AiPlanPreview(
            result.Document,
            result.CreatedCount,
            result.ModifiedCount,
            plan.Summary,
            plan.Assumptions,
            plan.Warnings,
            printCheck,
            operations.Count,
            resolvedParameters,
            templateExpansions,
            plan.Steps,
            affectedObjectIds);
    }

    /// <summary>
    /// Filters pre-validated operations after runtime V3 template expansion. A step may reference
    /// a template item, so its expanded operation ids are included before comparing operation indexes.
    /// </summary>
    private static IReadOnlyList<CadOperation> FilterOperationsThroughStep(
        IReadOnlyList<CadOperation> operations,
        IReadOnlyList<AiPlanStepDto>? steps,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? templateExpansion,
        int? throughStepIndex)
    {
        if (throughStepIndex is null)
        {
            return operations;
        }

        if (steps is null || throughStepIndex < 0 || throughStepIndex >= steps.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(throughStepIndex));
        }

        var includedIds = new HashSet<string>(StringComparer.Ordinal);
        // Steps 0 through throughStepIndex inclusive are taken, so for throughStepIndex 1 the item
        // ids of the first two steps are collected. A template item id is replaced by its expanded
        // operation ids.
        foreach (var itemId in steps.Take(throughStepIndex.Value + 1).SelectMany(step => step.ItemIds))
        {
            if (templateExpansion is not null
                && templateExpansion.TryGetValue(itemId, out var expandedIds))
            {
                includedIds.UnionWith(expandedIds);
            }
            else
            {
                includedIds.Add(itemId);
            }
        }

        // The result is a prefix ending at the last referenced operation, so unreferenced
        // operations before it also run. For example, ids [a, b, c, d] with included {c} give
        // lastIndex 2 and execute a, b, c.
        var lastIndex = operations
            .Select((operation, index) => (operation.Id, index))
            .Where(item => includedIds.Contains(item.Id))
            .Select(item => item.index)
            .DefaultIfEmpty(-1)
            .Max();
        if (lastIndex < 0)
        {
            throw new InvalidDataException("AI 讲解步骤没有引用可执行操作。");
        }

        return operations.Take(lastIndex + 1).ToArray();
    }
}
