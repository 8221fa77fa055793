/*
 * Duplicates one assembly occurrence inside a CAD document and returns the id of the new
 * occurrence. It first gathers the object ids the part owns and widens them to whole groups. It
 * then builds a candidate snapshot in one of two ways. A plain document gets cloned objects and
 * groups with fresh ids. A procedural document gets renamed copies of the part's program nodes and
 * their dependencies, together with parameters, inputs, base objects and groups, and is
 * re-evaluated. Two shared tables, `names` for strings and `ids` for Guids, drive every rewrite
 * through the local helpers `Rename`, `Remap` and `ReplaceReferences`. Before committing, the code
 * requires every original object and group to be unchanged, registers the copy at the original's
 * pose and rejects the result if the session document moved on meanwhile.
 */
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>
    /// When `keepAssembly` is false, the committed document takes the session's current assembly
    /// instead of the one holding the new occurrence, while the copied item still gets the
    /// original's edit pose.
    /// </summary>
    private async Task<Guid> DuplicateItemCoreAsync(CadDocument source, Guid occurrenceId, bool keepAssembly, CancellationToken cancellationToken)
    {
        // This check runs again after all awaits, just before committing, because evaluation
        // yields control.
        EnsureDslEditable();
        var assembly = source.Assembly ?? throw new InvalidOperationException("请先登记零件。");
        // `Single` throws if the occurrence id is absent or duplicated, and likewise for its
        // definition below.
        var part = assembly.Occurrences.Single(o => o.Id == occurrenceId);
        var definition = assembly.Definitions.Single(d => d.Id == part.DefinitionId);
        // If `Items` is null, `sourceItem` is null; if `Items` exists but has no entry with the
        // occurrence id, `Single` throws.
        var sourceItem = source.Items?.Single(i => i.Id == part.Id);
        // Without an item record, the part is its definition's outputs; with one, the part is
        // every object tagged with the occurrence id as its item id.
        var required = sourceItem is null
            ? definition.OutputIds.ToHashSet()
            : source.Objects.Where(x => x.ItemId == part.Id).Select(x => x.Id).ToHashSet();
        // A group holding any of the part's objects is copied whole.
        foreach (var group in source.Groups.Where(g => g.MemberObjectIds.Any(required.Contains)).ToArray())
            required.UnionWith(group.MemberObjectIds);
        // `names` maps old string identifiers (node ids, parameter names, binding keys, native
        // references) to new ones; `ids` maps old Guids to new ones, and `Replacement` reads both.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        var ids = new Dictionary<Guid, Guid>();
        // Only the procedural path fills this before evaluation; otherwise it is built after the
        // snapshot is checked.
        CadDesignItem? generatedCopyItem = null;
        var state = source.Procedural;
        CadDocument snapshot;
        if (state is null)
        {
            // Every required object gets a fresh id, so `Remap` of any required id yields its
            // copy.
            foreach (var id in required)
                ids[id] = Guid.NewGuid();

            // These are the same groups whose members were merged into `required` above, so every
            // member of each copied group already has a new id.
            var copiedGroups = source.Groups
                .Where(group => group.MemberObjectIds.Any(required.Contains))
                .ToArray();
            foreach (var group in copiedGroups)
                ids[group.Id] = Guid.NewGuid();

            // Originals stay in place and rewritten copies from the detached snapshot are
            // appended, so the snapshot holds both side by side.
            var detached = source.CreateDetachedSnapshot();
            snapshot = source with
            {
                Objects = source.Objects
                    .Concat(detached.Objects
                        .Where(o => required.Contains(o.Id))
                        .Select(o => ReplaceReferences(o)))
                    .ToArray(),
                Groups = source.Groups
                    .Concat(copiedGroups.Select(group => ReplaceReferences(group)))
                    .ToArray()
            };
        }
        else
        {
            // In the procedural path, copies are produced by appending renamed program nodes and
            // re-evaluating rather than by cloning evaluated objects.
            CadProceduralEvaluator.EnsureEditable(state, source);

            // Seeds the node set with every program node whose affected-object entry lists the
            // occurrence id.
            var baseNodes = CadProceduralItemOwnership.AffectedObjects(state)
                .Where(pair => pair.Value.Contains(part.Id))
                .Select(pair => pair.Key)
                .ToHashSet(StringComparer.Ordinal);

            // Grows the set to its dependency closure and stops on the first pass that adds
            // nothing; with A depending on B and B on C, the passes add B, then C, then nothing
            // and break.
            do
            {
                var before = baseNodes.Count;

                foreach (var node in state.Program.Nodes.Where(node => baseNodes.Contains(node.Id)))
                    foreach (var dependency in node.Dependencies)
                        baseNodes.Add(dependency);

                if (before == baseNodes.Count)
                    break;
            }
            while (true);

            var nodes = state.Program.Nodes
                .Where(node => baseNodes.Contains(node.Id))
                .ToArray();

            // Template instances get new ids so the copied nodes do not share instances with the
            // originals.
            foreach (var template in nodes
                         .Where(n => n.Template is not null)
                         .Select(n => n.Template!))
                ids[template.InstanceId] = Guid.NewGuid();

            // Each copied node gets a new name of the form `copy_` plus 32 hex digits, so it
            // cannot collide with an existing node.
            foreach (var node in nodes)
                names[node.Id] = $"copy_{Guid.NewGuid():N}";

            // Parameters read by copied nodes are duplicated under new names, so editing the
            // copy's parameters leaves the original alone.
            var referencedParameters = nodes
                .SelectMany(CadProceduralGraph.ReferencedParameters)
                .ToHashSet(StringComparer.Ordinal);

            foreach (var sourceName in referencedParameters)
                names[sourceName] = $"copy_{Guid.NewGuid():N}";

            // These are the base objects tagged with the item, which are copied into the base
            // document below.
            var itemBase = state.BaseDocument.Objects
                .Where(o => o.ItemId == part.Id)
                .ToArray();

            var itemBaseIds = itemBase
                .Select(item => item.Id)
                .ToHashSet();

            var itemGroups = state.BaseDocument.Groups
                .Where(g => g.MemberObjectIds.Any(itemBaseIds.Contains))
                .ToArray();

            // A base group that also holds objects of another item cannot be copied with this one.
            if (itemGroups.Any(g => !g.MemberObjectIds.All(itemBaseIds.Contains)))
                throw new InvalidOperationException("副本包含跨物品基础组依赖，未修改工程。");

            // Both the Guid and its native reference string are mapped, so references written as
            // strings inside node data are redirected to the copies too.
            foreach (var item in itemBase)
            {
                ids[item.Id] = Guid.NewGuid();
                names[global::TorviNia.Core.Procedural.CadNativeDraft.ReferenceFor(item.Id)]
                    = global::TorviNia.Core.Procedural.CadNativeDraft.ReferenceFor(ids[item.Id]);
            }

            foreach (var g in itemGroups)
                ids[g.Id] = Guid.NewGuid();

            // Asset inputs used by copied nodes are duplicated with new ids.
            var assets = nodes
                .SelectMany(CadProceduralInputs.ReferencedAssetIds)
                .ToHashSet();

            foreach (var id in assets)
                ids[id] = Guid.NewGuid();

            // Bindings that point at a required object get a renamed key; after evaluation, the
            // copy's object is found under that renamed key.
            foreach (var binding in state.OutputBindings.Where(
                         b => required.Contains(b.Value)))
            {
                names[binding.Key] = $"copy_{Guid.NewGuid():N}";
            }

            if (sourceItem is not null)
            {
                // Made here because copied base objects need the new item's id before evaluation.
                generatedCopyItem = sourceItem with
                {
                    Id = Guid.NewGuid(),
                    Name = definition.Name + _documentNames().CopySuffix,
                    AssemblyPoseInitialized = true,
                    IsLocked = false
                };
            }

            var detached = state.BaseDocument.CreateDetachedSnapshot();
            // Copied base objects that carry an item id are retagged to the new item; a tagged
            // object with no item record to copy throws.
            var mergedBase = state.BaseDocument with
            {
                Objects = state.BaseDocument.Objects
                    .Concat(
                        detached.Objects
                            .Where(o => itemBaseIds.Contains(o.Id))
                            .Select(o => ReplaceReferences(o) with
                            {
                                ItemId = o.ItemId is { }
                                         ? generatedCopyItem?.Id
                                         ?? throw new InvalidOperationException("副本物品缺失。")
                                         : null
                            }))
                    .ToArray(),
                Groups = state.BaseDocument.Groups
                    .Concat(
                        detached.Groups
                            .Where(g => itemGroups.Any(o => o.Id == g.Id))
                            .Select(ReplaceReferences))
                    .ToArray(),
                Items = generatedCopyItem is null
                    ? state.BaseDocument.Items
                    : source.Items.Append(generatedCopyItem).ToArray(),
                ActiveItemId = generatedCopyItem?.Id ?? state.BaseDocument.ActiveItemId
            };
            // Original nodes, parameters, values and inputs are kept, and renamed copies are
            // appended; `ToDictionary` would throw on a repeated key, and the fresh names avoid
            // one.
            var program = state.Program with
            {
                Nodes = state.Program.Nodes.Concat(nodes.Select(ReplaceReferences)).ToArray(),
                Parameters = state.Program.Parameters.Concat(
                    state.Program.Parameters
                        .Where(p => referencedParameters.Contains(p.Name))
                        .Select(p => p with { Name = Rename(p.Name) })).ToArray(),
                Values = state.Program.Values
                    .Concat(state.Program.Values.Where(p => referencedParameters.Contains(p.Key))
                        .Select(p => new KeyValuePair<string, double>(Rename(p.Key), p.Value)))
                    .ToDictionary(x => x.Key, x => x.Value),
                Inputs = state.Program.Inputs.Concat(
                    state.Program.Inputs
                        .Where(input => assets.Contains(input.Id))
                        .Select(ReplaceReferences)).ToArray()
            };

            // The scope lives until the end of this branch, so both evaluations share the same
            // executors.
            await using var scope = new DesktopCadGeometryWorker.EvaluationScope();
            var executors = scope.Executors;
            // The first evaluation uses the unmodified state as the draft against the merged base
            // and extended program.
            snapshot = await EvaluateAsync(state);

            // Preserve a copied local source binding when the feature still
            // exposes one.
            foreach (var binding in state.OutputBindings)
            {
                if (snapshot.Procedural!.OutputBindings
                        .TryGetValue(Rename(binding.Key), out var newObject))
                {
                    // Keys that were not renamed come back unchanged from `Rename`, so those
                    // bindings map an object to itself, which `Remap` already does.
                    ids[binding.Value] = newObject;
                }
            }

            foreach (var template in nodes
                         .Where(x => x.Template is not null))
            {
                // A template's object id is derived from the program id, the node id and the node
                // id with a `template_` prefix, so the old and renamed ids can be computed and
                // paired.
                var oldObject = CadProceduralGraph.ObjectId(
                    state.Program.Id,
                    template.Id,
                    "template_" + template.Id);
                var newNode = Rename(template.Id);
                var newObject = CadProceduralGraph.ObjectId(
                    state.Program.Id,
                    newNode,
                    "template_" + newNode);

                if (required.Contains(oldObject)
                    && snapshot.Objects.Any(x => x.Id == newObject))
                {
                    ids[oldObject] = newObject;
                }
            }

            // A required id without a mapping would make `Remap` select the original instead of a
            // copy, so the copy is refused.
            if (required.Any(id => !ids.ContainsKey(id)))
                throw new InvalidOperationException("副本依赖缺少稳定输出映射，未修改工程。");

            // Direct edits on the item's base objects are copied with rewritten targets and added
            // to the existing edits, then applied in a second evaluation.
            var directEdits = state.DirectEdits?
                .Where(edit => itemBaseIds.Contains(edit.ObjectId))
                .Select(ReplaceReferences)
                .ToArray()
                ?? [];

            if (directEdits.Length > 0)
            {
                snapshot = await EvaluateAsync(snapshot.Procedural! with
                {
                    DirectEdits = (state.DirectEdits ?? [])
                        .Concat(directEdits)
                        .ToArray()
                });
            }

            // Every object the evaluation created passes through `SetObject`, with the first flag
            // true only for remapped required ids and the last flag its opposite.
            var copied = required.Select(Remap).ToHashSet();
            var existing = source.Objects.Select(x => x.Id).ToHashSet();
            foreach (var obj in snapshot.Objects.Where(x => !existing.Contains(x.Id)).ToArray())
            {
                snapshot = CadProceduralPresentation.SetObject(snapshot, obj.Id, copied.Contains(obj.Id), null,
                    !copied.Contains(obj.Id));
            }

            // Captures `mergedBase`, `program` and `executors`, wraps the boolean and profile
            // executors to pass the cancellation token, and forwards null when an executor is
            // missing.
            async Task<CadDocument> EvaluateAsync(CadProceduralState draftState)
                => (await CadProceduralEvaluator.EvaluateAsync(mergedBase, program, draftState,
                    executors.Boolean is null ? null : (editor, operation, ids) => executors.Boolean(editor, operation, ids, cancellationToken),
                    executors.Profile is null ? null : (profile, name, role, transform) => executors.Profile(profile, name, role, transform, cancellationToken),
                    draftState.EnvironmentFingerprint, executors.Advanced, cancellationToken: cancellationToken)).Document;
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Each original must still exist and serialize to identical JSON; any difference rejects
        // the whole copy.
        foreach (var original in source.Objects)
        {
            var copy = snapshot.Objects.SingleOrDefault(x => x.Id == original.Id)
                       ?? throw new InvalidOperationException(
                           $"复制求值移除了原件 {original.Id}，事务已拒绝；"
                           + "原工程保持不变。");
            if (JsonSerializer.Serialize(original) != JsonSerializer.Serialize(copy))
            {
                using var before = JsonDocument.Parse(JsonSerializer.Serialize(original));
                using var after = JsonDocument.Parse(JsonSerializer.Serialize(copy));
                // Lists the top-level properties that are missing or differ, for the error
                // message.
                var changed = before.RootElement.EnumerateObject()
                    .Where(property => !after.RootElement.TryGetProperty(property.Name, out var value)
                                       || property.Value.GetRawText() != value.GetRawText())
                    .Select(property => property.Name);
                throw new InvalidOperationException(
                    $"复制求值改变了原件 {original.Id} 的 {string.Join("、", changed)}，事务已拒绝；"
                    + "原工程保持不变。");
            }
        }

        // A group missing from the snapshot serializes as `null` and so also fails the comparison.
        foreach (var original in source.Groups)
            if (JsonSerializer.Serialize(original)
                != JsonSerializer.Serialize(snapshot.Groups.SingleOrDefault(x => x.Id == original.Id)))
                throw new InvalidOperationException("复制求值改变了原组，事务已拒绝；原工程保持不变。");

        // Identity, revision and design data come from the source; the assembly is restored so
        // that only the registration below changes it.
        var newDocument = snapshot with
        {
            Assembly = assembly,
            DesignData = source.DesignData,
            ProjectId = source.ProjectId,
            Revision = source.Revision
        };

        if (sourceItem is not null)
        {
            // The plain path builds its item here.
            generatedCopyItem ??= sourceItem with
            {
                Id = Guid.NewGuid(),
                Name = definition.Name + _documentNames().CopySuffix,
                AssemblyPoseInitialized = true,
                IsLocked = false
            };

            var newItemId = generatedCopyItem.Id;
            // Any object whose id was not in the source is a copy and is tagged with the new item.
            var oldObjectIds = source.Objects.Select(x => x.Id).ToHashSet();
            var sourceItems = source.Items.Append(generatedCopyItem).ToArray();
            var proceduralState = newDocument.Procedural;
            if (proceduralState is not null)
            {
                // Base objects are compared against the source's base ids, while cache entries are
                // compared against the source's evaluated object ids.
                var oldBaseIds = source.Procedural!.BaseDocument.Objects
                    .Select(x => x.Id)
                    .ToHashSet();
                proceduralState = proceduralState with
                {
                    BaseDocument = proceduralState.BaseDocument with
                    {
                        Items = sourceItems,
                        Objects = proceduralState.BaseDocument.Objects
                            .Select(x => oldBaseIds.Contains(x.Id)
                                ? x
                                : x with { ItemId = newItemId })
                            .ToArray()
                    },
                    Caches = proceduralState.Caches.Select(cache => cache with
                    {
                        ChangedObjects = cache.ChangedObjects.Select(
                                x => oldObjectIds.Contains(x.Id)
                                    ? x
                                    : x with { ItemId = newItemId })
                            .ToArray()
                    }).ToArray()
                };
            }

            newDocument = newDocument with
            {
                Items = sourceItems,
                ActiveItemId = newItemId,
                Objects = newDocument.Objects.Select(x =>
                    oldObjectIds.Contains(x.Id)
                        ? x
                        : x with { ItemId = newItemId }).ToArray(),
                Procedural = proceduralState
            };
        }

        // Registers a new occurrence for the remapped outputs; the code takes the last occurrence
        // in the list as the one just added.
        newDocument = CadAssemblyService.Register(
            newDocument,
            definition.OutputIds.Select(Remap),
            definition.Name + _documentNames().CopySuffix,
            part.Purpose);
        var copyPart = newDocument.Assembly!.Occurrences.Last();
        // The original's pose is evaluated in the source assembly and given to the copy, so the
        // copy sits exactly on the original.
        var pose = CadAssemblyPlacement.Evaluate(assembly)[occurrenceId];
        newDocument = newDocument with
        {
            Assembly = newDocument.Assembly with
            {
                Definitions = newDocument.Assembly.Definitions
                    .Select(d => AddCopy(d, part, copyPart.Id, pose)).ToArray(),
                Occurrences = newDocument.Assembly.Occurrences
                    .Select(o => o.Id == copyPart.Id
                        ? PlaceCopy(o, pose) : o).ToArray()
            }
        };
        CadAssemblyService.Validate(newDocument);
        EnsureDslEditable();
        // The session document is compared with the source captured at the start; if another
        // change landed during the awaits, the copy is refused.
        if (Document.ProjectId != source.ProjectId
                || Document.Revision != source.Revision)
            throw new InvalidOperationException("复制期间源工程已改变，请重试。");

        if (!keepAssembly)
        {
            var originalItem = Document.Items.Single(x => x.Id == part.Id);
            var copyItem = newDocument.Items.Single(
                x => x.Id == copyPart.Id) with
            {
                EditPose = originalItem.EditPose,
                SourceFrame = originalItem.SourceFrame,
                AssemblyPoseInitialized = false
            };
            // The original item is moved to the end and followed by the copy, and the other items
            // keep their order.
            var replacementItems = Document.Items
                .Where(x => x.Id != part.Id)
                .Append(originalItem)
                .Append(copyItem)
                .ToArray();
            var replacementState = newDocument.Procedural is not { } oldState
                ? null
                : oldState with
                {
                    BaseDocument = oldState.BaseDocument with
                    {
                        Items = replacementItems
                    }
                };
            newDocument = newDocument with
            {
                Assembly = Document.Assembly,
                Items = replacementItems,
                Procedural = replacementState
            };
        }

        // Commits with the copied outputs selected.
        Commit(newDocument.WithSelection(definition.OutputIds.Select(Remap)));
        return copyPart.Id;

        // Unmapped names pass through unchanged.
        string Rename(string value) => names.TryGetValue(value, out var result) ? result : value;

        // Unmapped ids pass through unchanged, which is why a missing mapping silently points at
        // the original.
        Guid Remap(Guid id) => ids.TryGetValue(id, out var result) ? result : id;

        // Round-trips the value through JSON using its runtime type, rewriting every string at any
        // depth that matches a `names` key or parses as a Guid in `ids`.
        T ReplaceReferences<T>(T value)
        {
            if (value is null)
                return value;

            var tree = JsonSerializer.SerializeToNode(value, value.GetType());
            ReplaceIn(tree);
            return (T)JsonSerializer.Deserialize(tree, value.GetType())!;
        }

        void ReplaceIn(JsonNode? node)
        {
            switch (node)
            {
                case JsonObject obj:
                    // Keys are copied to an array first because assigning into the object while
                    // enumerating it would fail.
                    foreach (var key in obj.Select(property => property.Key).ToArray())
                    {
                        // A replaced value is a leaf and is not descended into; any other value is
                        // searched recursively.
                        if (Replacement(obj[key]) is { } replaced)
                            obj[key] = replaced;
                        else
                            ReplaceIn(obj[key]);
                    }
                    break;
                case JsonArray array:
                    for (var index = 0; index < array.Count; index++)
                    {
                        if (Replacement(array[index]) is { } replaced)
                            array[index] = replaced;
                        else
                            ReplaceIn(array[index]);
                    }
                    break;
            }
        }

        JsonNode? Replacement(JsonNode? node)
        {
            // Numbers, booleans, nulls and containers return null, so the caller recurses into
            // containers and leaves the rest.
            if (node is not JsonValue value || !value.TryGetValue(out string? text))
                return null;
            // Names are checked before Guids; a node id found in `names` becomes its `copy_` name,
            // and a string holding a mapped Guid becomes the new Guid.
            if (names.TryGetValue(text, out var name))
                return JsonValue.Create(name);
            return Guid.TryParse(text, out var id) && ids.TryGetValue(id, out var mapped)
                ? JsonValue.Create(mapped)
                : null;
        }

        // Appends the new occurrence id to the outputs of the original's definition; `pose` is not
        // used.
        static CadPartDefinition AddCopy(CadPartDefinition d, CadPartOccurrence source, Guid copy, CadRigidPose pose) =>
            d.Id == source.DefinitionId ? d with { OutputIds = [.. d.OutputIds, copy] } : d;

        static CadPartOccurrence PlaceCopy(CadPartOccurrence occurrence, CadRigidPose pose)
            => occurrence with { Pose = pose };
    }
}
