/*
 * Copies a single template part-set member into a standalone item, and routes assembly-part copies
 * to the matching copy path. The first method checks the session state and clones the member's
 * item and objects under new ids. It fixes the template-specific print pose and template data on
 * the copy. It then either re-evaluates the procedural program over the base document or appends
 * the copy directly, and it commits only if the document has not changed in the meantime. The
 * second method picks a plain copy, advances an internal multi-output template, or registers a
 * definition and duplicates from it.
 */
using TorviNia.Core.Editing;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using Brinelor.Desktop;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
#pragma warning disable WA002
using System.IO.Compression;
using System.Text.Json;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>
    /// Returns the id of the new item; the source member and the rest of its part set are left
    /// unchanged.
    /// </summary>
    public async Task<Guid> CopyPartSetMemberAsGeometryAsync(Guid memberItemId, CancellationToken token = default)
    {
        EnsureWritable();
        // Pending command candidates are resolved before the structural change, so the snapshot
        // taken next already includes them.
        EnsureNoCommandCandidate(commitCandidatesAtStructureBoundary: true);
        // The snapshot is the base for the copy, and it is later compared by reference to detect
        // concurrent edits.
        CadDocument before = Document;
        CadPartSetLocation location = FindPartSetByItem(memberItemId) ?? throw new InvalidOperationException("所选物品不属于模板套件。");
        EnsurePartSetReady(location.Instance.InstanceId);
        // Throws if the part set is not ready or cannot be frozen, before any copy is built.
        EnsurePartSetFreezable(location.Instance);

        // The selected member supplies common metadata; only the item and its own bodies are copied.
        CadDesignItem sourceItem = Items.Single(item => item.Id == memberItemId);
        // Only objects owned by this member are copied. Objects of other members stay behind.
        CadObject[] sourceObjects = before.Objects
            .Where(candidate => candidate.ItemId == memberItemId)
            .ToArray();
        // A member that owns no objects has nothing to copy, so no empty item is created.
        if (sourceObjects.Length == 0) throw new InvalidOperationException("成员没有可复制的有效几何。");
        // Each template-specific helper is tried in turn, and the first non-null result is used.
        // PrintPose falls back to the source's own pose, but FrozenTemplate may end up null. The
        // edit origin moves along negative Y by envelope.y plus 12. With no envelope.y
        // measurement, that gives 40 + 12, so the copy sits 52 units lower in Y.
        var copiedItem = sourceItem with
        {
            Id = Guid.NewGuid(),
            Name = sourceItem.Name + _documentNames().CopySuffix + _documentNames().IndependentGeometrySuffix,
            IsLocked = false,
            AssemblyPoseInitialized = false,
            AssemblyExcluded = false,
            Auxiliary = null,
            PrintPose = ShimWedgeFrozenPrintPose(location.Instance, sourceItem)
                ?? PlantLabelFrozenPrintPose(location.Instance, sourceItem)
                ?? PlanterFrozenPrintPose(location.Instance, sourceItem)
                ?? PlantClipFrozenPrintPose(location.Instance, sourceItem)
                ?? FlowerFrogFrozenPrintPose(location.Instance, sourceItem)
                ?? PictureFrameFrozenPrintPose(location.Instance, sourceItem)
                ?? HolidayPendantFrozenPrintPose(location.Instance, sourceItem)
                ?? PatternCoasterFrozenPrintPose(location.Instance, sourceItem)
                ?? PhotoPlaqueFrozenPrintPose(location.Instance, sourceItem)
                ?? StencilFrozenPrintPose(location.Instance, sourceItem)
                ?? EmbossToolFrozenPrintPose(location.Instance, sourceItem)
                ?? CookieCutterFrozenPrintPose(location.Instance, sourceItem)
                ?? HandStampFrozenPrintPose(location.Instance, sourceItem)
                ?? BearingHousingFrozenPrintPose(location.Instance, sourceItem)
                ?? BushingFrozenPrintPose(location.Instance, sourceItem)
                ?? SplitCollarFrozenPrintPose(location.Instance, sourceItem)
                ?? NapkinRingFrozenPrintPose(location.Instance, sourceItem)
                ?? BookmarkFrozenPrintPose(location.Instance, sourceItem)
                ?? sourceItem.PrintPose,
            FrozenTemplate = PlantLabelFrozenTemplate(location.Instance, sourceItem)
                ?? PlanterFrozenTemplate(location.Instance, sourceItem)
                ?? PlantClipFrozenTemplate(location.Instance, sourceItem)
                ?? FlowerFrogFrozenTemplate(location.Instance, sourceItem)
                ?? PictureFrameFrozenTemplate(location.Instance, sourceItem)
                ?? HolidayPendantFrozenTemplate(location.Instance, sourceItem)
                ?? PatternCoasterFrozenTemplate(location.Instance, sourceItem)
                ?? PhotoPlaqueFrozenTemplate(location.Instance, sourceItem)
                ?? CookieCutterFrozenTemplate(location.Instance, sourceItem)
                ?? HandStampFrozenTemplate(location.Instance, sourceItem)
                ?? StencilFrozenTemplate(location.Instance, sourceItem)
                ?? EmbossToolFrozenTemplate(location.Instance, sourceItem)
                ?? BearingHousingFrozenTemplate(location.Instance, sourceItem)
                ?? BushingFrozenTemplate(location.Instance, sourceItem)
                ?? SplitCollarFrozenTemplate(location.Instance, sourceItem)
                ?? NapkinRingFrozenTemplate(location.Instance, sourceItem)
                ?? BookmarkFrozenTemplate(location.Instance, sourceItem),
            EditPose = sourceItem.EditPose with
            {
                // The original stays in place and the copy becomes its own independent plate beside it.
                Origin = sourceItem.EditPose.Origin + new CadVector3(0, -(location.Instance.Measurements.GetValueOrDefault("envelope.y", 40) + 12), 0)
            }
        };
        CadDesignItem newItem = copiedItem;
        // Each copied object gets a fresh id and is re-pointed at the new item, so the source
        // member keeps its own objects.
        CadObject[] copiedObjects = sourceObjects.Select(old => old with { Id = Guid.NewGuid(), ItemId = newItem.Id }).ToArray();

        // Yielding returns control to the caller before the heavier work runs, and the
        // cancellation check that follows happens before anything is committed.
        await Task.Yield();
        token.ThrowIfCancellationRequested();

        // The copy is added to the procedural base document rather than the evaluated one, so the
        // program regenerates its results with the copy included.
        if (before.Procedural is { } procedural)
        {
            // Re-evaluate the procedural program over its base document extended with the copy.
            CadDocument next = procedural.BaseDocument with
            {
                Items = procedural.BaseDocument.Items.Append(newItem).ToArray(),
                Objects = procedural.BaseDocument.Objects.Concat(copiedObjects).ToArray()
            };
            DesktopCadGeometryWorker.EvaluationScope scope = new DesktopCadGeometryWorker.EvaluationScope(null, null);
            // The scope is disposed asynchronously only after evaluation, because the executors
            // taken from it are used during evaluation.
            await using var _ = scope;
            CadNativeGeometryExecutors executors = scope.Executors;
            var boolean = executors.Boolean;
            var profile = executors.Profile;
            // Missing Boolean or Profile executors are passed as null; otherwise they are wrapped
            // so that each call receives this method's cancellation token.
            CadProceduralEvaluation result = await CadProceduralEvaluator.EvaluateAsync(
                next,
                procedural.Program,
                procedural,
                boolean is null ? null : (editor, operation, ids) => boolean(editor, operation, ids, token),
                profile is null ? null : (profileDefinition, name, role, transform) => profile(profileDefinition, name, role, transform, token),
                procedural.EnvironmentFingerprint,
                executors.Advanced,
                cancellationToken: token);
            // Any edit committed while evaluation was awaited would be overwritten, so the result
            // is dropped and the method throws instead.
            if (!ReferenceEquals(before, Document)) throw new InvalidOperationException("复制期间工程已变化，结果未提交。");
            // Part-set readiness is checked again because it could have changed during the await.
            EnsurePartSetReady(location.Instance.InstanceId);
            // Design data and assembly are taken from the pre-copy snapshot, replacing whatever
            // the evaluation produced for them.
            Commit(result.Document with { DesignData = before.DesignData, Assembly = before.Assembly });
        }
        else
        {
            // Without a procedural program there is nothing to re-evaluate, so the item and
            // objects are appended directly to the snapshot.
            Commit(before with { Items = before.Items.Append(newItem).ToArray(), Objects = before.Objects.Concat(copiedObjects).ToArray() });
        }
        return newItem.Id;
    }

    public async Task<Guid> SafelyCopyAssemblyPartAsync(Guid itemId, CancellationToken cancellationToken = default)
    {
        // This guard runs before any branching, so even the plain-copy fallback needs an editable
        // DSL.
        EnsureDslEditable();
        CadDocument original = Document;
        // A document without an assembly compares null to true, which counts as no occurrence.
        bool hasOccurrence = original.Assembly?.Occurrences.Any(o => o.Id == itemId) == true;
        // Items that are not assembly occurrences, and items inside a part set, are handed to the
        // ordinary assembly-part copy.
        if (!hasOccurrence || FindPartSetByItem(itemId) is not null) return await CopyAssemblyPartAsync(itemId, cancellationToken);

        CadDesignItem item = Items.Single(candidate => candidate.Id == itemId);
        // True only when the item is an output of a multi-output (internal twin) template node.
        bool isOutput = original.Procedural?.Program.Nodes.Any(node => node.MultiTemplate?.Outputs.Any(output => output.ItemId == itemId) == true) == true;
        // A twin output is not duplicated here; the multi-output template is advanced instead.
        if (isOutput) return await AdvanceInternalMultiExampleAsync(itemId, cancellationToken);

        CadPartSetLocation? location = FindPartSetByItem(itemId);
        if (location is not null)
        {
            // A part set is copied as a whole instance; the copy's output with the same role is returned.
            string role = location.Instance.Outputs.Single(output => output.ItemId == itemId).Role;
            CadPartSetTemplateInstance copy = await CopyPartSetAsync(location.Instance.InstanceId, NextPartSetName(location.Instance.SuiteName.TrimEnd("0123456789".ToCharArray())), cancellationToken);
            return copy.Outputs.Single(output => output.Role == role).ItemId;
        }

        // Register a definition over this output root and copy the part from it.
        Guid[] roots = CadAssemblyService.OutputRoots(original).Where(root => root == itemId).ToArray();
        // The roots are filtered down to this item, so the array holds at most one entry; an empty
        // result means the item is not a complete output root.
        if (roots.Length == 0) throw new InvalidOperationException("物品没有完整的可复制输出。");
        // The definition is registered on a new document value, which is then passed in directly
        // instead of the current Document.
        CadDocument withDefinition = CadAssemblyService.Register(original, roots, item.Name, item.Purpose);
        return await DuplicateItemCoreAsync(withDefinition, itemId, false, cancellationToken);
    }
}
