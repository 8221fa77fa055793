/*
 * Checks an AI modeling plan against the scene it will apply to by building an
 * AiPlanValidationContext and handing it to AiPlanContractValidator. One entry point handles plans
 * that build a new model from nothing. The other derives object aliases, lock and visibility flags
 * and the selection from a CadDocument, or from a supplied scene snapshot. Delete and workplane
 * permissions are granted only at schema version 3.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace TorviNia.Core.Ai;

public static class AiPlanValidator
{
    /// <summary>
    /// For new-model plans the context has no objects, no selection and a null operation filter,
    /// and schema 3 alone turns on delete and workplane.
    /// </summary>
    public static void Validate(AiModelingPlanDto plan, string expectedSceneRevision, int schemaVersion = 1)
    {
        var context = new AiPlanValidationContext(
            expectedSceneRevision,
            "newModel",
            [],
            [],
            schemaVersion,
            null,
            AllowDelete: schemaVersion == 3,
            AllowWorkplane: schemaVersion == 3);
        AiPlanContractValidator.Validate(plan, context);
    }

    public static void Validate(
        AiModelingPlanDto plan,
        string expectedSceneRevision,
        CadDocument source,
        string scope,
        int schemaVersion = 1,
        IReadOnlyCollection<string>? enabledOperations = null,
        bool allowDelete = true,
        bool allowWorkplane = true,
        AiSceneContextSnapshot? sceneContext = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Aliases are 1-based positions in source.Objects, e.g. three objects become scene:1,
        // scene:2 and scene:3. Scope "newModel" hides all scene objects, and ToDictionary throws
        // if two objects share an Id.
        var objects = (scope == "newModel" ? [] : source.Objects.ToArray())
            .Select((item, index) => (Object: item, Alias: $"scene:{index + 1}")).ToArray();
        var aliasById = objects.ToDictionary(value => value.Object.Id, value => value.Alias);
        // Without a snapshot the third context flag is always true; with one, it is true only when
        // the object's AggregatedMemberCount is null.
        var contextObjects = sceneContext is null
            ? objects.Select(value => new AiPlanObjectContext(
                    value.Alias,
                    value.Object.IsLocked,
                    true,
                    value.Object.IsVisible))
                .ToArray()
            : sceneContext.Objects.Select(value => new AiPlanObjectContext(
                    value.Reference,
                    value.IsLocked,
                    value.AggregatedMemberCount is null,
                    value.IsVisible))
                .ToArray();
        // A snapshot's selection wins. Otherwise selected ids without an alias are dropped and the
        // rest are sorted ordinally, so scene:10 comes before scene:2.
        var contextSelection = sceneContext?.Selection ?? source.SelectedObjectIds
            .Where(aliasById.ContainsKey).Select(id => aliasById[id]).Order(StringComparer.Ordinal).ToArray();
        // Both the caller's flag and schema 3 are needed, so allowDelete and allowWorkplane have
        // no effect below version 3.
        AiPlanContractValidator.Validate(plan, new AiPlanValidationContext(
            expectedSceneRevision,
            scope,
            contextObjects,
            contextSelection,
            schemaVersion,
            enabledOperations,
            AllowDelete: schemaVersion == 3 && allowDelete,
            AllowWorkplane: schemaVersion == 3 && allowWorkplane));
    }
}

/// <summary>
/// When this snapshot is passed to Validate, its Objects and Selection replace the values derived
/// from the document.
/// </summary>
public sealed record AiSceneContextSnapshot(
    string SceneRevision,
    IReadOnlyList<string> Selection,
    IReadOnlyList<AiSceneObjectDto> Objects,
    AiWorkplaneDto? Workplane = null,
    double? GridStepMm = null,
    IReadOnlyDictionary<string, Guid>? LocalReferenceObjectIds = null);
