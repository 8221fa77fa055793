/*
 * Adds a task record to the document's design data once, keyed by TaskId. Replaying an identical
 * record returns the document unchanged, while a different record under the same ID throws a
 * conflict.
 */
using System.IO;
using System.Linq;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

/// <summary>把提交、结果和用量以一个正式活动项保存；不保存请求正文、审查理由或列集合。</summary>
public static class CadDesignTaskActivity
{
    public static CadDocument Append(CadDocument document, CadDesignTaskRecord task)
    {
        // Because && binds tighter than ||, the task is rejected when project IDs differ, or when
        // nothing was produced: not generated, no selected candidate and no usage.
        if ((task.ActivityProjectId ?? task.Baseline.DocumentId) != document.ProjectId || task.OutputStatus == "not_generated" && task.SelectedCandidateId is null && task.Usage is null or { Length: 0 }) throw new InvalidOperationException("TASK_ACTIVITY_INVALID");
        var data = document.DesignData ?? new CadDesignArchiveData();
        var existing = data.Tasks?.SingleOrDefault(x => x.TaskId == task.TaskId);
        if (existing is not null)
        {
            // Records are compared by canonical JSON hash, not by reference.
            if (CadCanonicalJson.Hash("task-activity", existing) != CadCanonicalJson.Hash("task-activity", task)) throw new InvalidDataException("TASK_ACTIVITY_CONFLICT");
            return document;
        }
        return document with { DesignData = data with { SchemaVersion = 2, Tasks = [.. data.Tasks ?? [], task] } };
    }
}
