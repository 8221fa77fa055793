/*
 * Checks that an assisted result descends from the current source snapshot and, if so, rebinds it
 * to the source's identity. Prepare starts at the last generated task and walks its parent chain
 * to the root. That root's baseline must match the source's project id, revision and design
 * content hash. Prepare then rebinds and validates the result and returns it with the source's
 * business metadata. CanMerge runs Prepare and turns its data and operation failures into false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
namespace TorviNia.Core.Services;
public static class CadAssistedResultMerge
{
    public static bool CanMerge(CadProjectSnapshot source, CadProjectSnapshot result)
    {
        // Other exception types still propagate to the caller.
        try { Prepare(source, result); return true; } catch (Exception error) when (error is InvalidOperationException or InvalidDataException) { return false; }
    }

    public static CadProjectSnapshot Prepare(CadProjectSnapshot source, CadProjectSnapshot result)
    {
        CadDesignTaskRecord terminal = result.Document.DesignData?.Tasks?.LastOrDefault(x => x.OutputStatus == "generated") ?? throw new InvalidDataException("RESULT_TASK_MISSING");
        CadDesignTaskRecord[] tasks = result.Document.DesignData!.Tasks!;
        HashSet<string> visited = new(StringComparer.Ordinal); CadDesignTaskRecord cur = terminal;
        while (cur.ParentTaskId is { } parentId)
        {
            // Visited ids stop a looping chain: for A→B→A, A and B are added, then adding A again
            // fails.
            if (!visited.Add(cur.TaskId)) throw new InvalidDataException("RESULT_TASK_CYCLE");
            CadDesignTaskRecord[] parents = tasks.Where(x=>x.TaskId==parentId).ToArray();
            // Both zero matches and duplicate task ids are rejected.
            if (parents.Length!=1) throw new InvalidDataException("RESULT_PARENT_MISSING");
            // SingleOrDefault throws InvalidOperationException if two attempts share the selected
            // candidate id, which CanMerge also reports as false.
            CadDesignTaskRecord parent=parents[0]; CadDesignAttempt? selected=parent.Attempts.SingleOrDefault(x=>x.CandidateId==parent.SelectedCandidateId);
            // Each link must continue from the output the parent actually chose, so the selected
            // attempt's after-hash must equal the child's baseline hash.
            if (parent.OutputStatus!="generated" || selected?.AfterHash!=cur.Baseline.DesignContentHash) throw new InvalidDataException("RESULT_PARENT_MISMATCH");
            cur=parent;
        }
        if (cur.Baseline.DocumentId != source.Document.ProjectId || cur.Baseline.Revision != source.Document.Revision ||
            cur.Baseline.DesignContentHash != CadDesignArchiveContract.DesignContentHash(source)) throw new InvalidOperationException("STALE_BASELINE");
        CadDocument rebound=CadProjectPersistencePrimitives.RebindProjectIdentity(result, source.Document.ProjectId, source.Document.Revision);
        CadDocument legacy=CadDesignItemService.WithoutImplicitLegacyContainer(source.Document), target=CadDesignItemService.WithoutImplicitLegacyContainer(rebound);
        // New objects are bound from the source only when stripping the implicit legacy container
        // changed the source and the stripped result has no items.
        if (!ReferenceEquals(legacy,source.Document) && target.Items is null) rebound=CadDesignItemService.BindNewObjects(source.Document,target,null);
        CadDesignCommitGuard.Validate(source.Document, rebound, CadCommitBaseline.Capture(source.Document), "human"); CadDesignArchiveContract.Validate(rebound, false);
        return result with { Document=rebound, BusinessMetadata=source.BusinessMetadata };
    }
}
