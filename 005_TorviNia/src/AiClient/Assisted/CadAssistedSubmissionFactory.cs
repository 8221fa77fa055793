/*
 * Builds the submission for an assisted CAD edit from the current project snapshot. Feedback
 * delegates to Create, which checks the scope and settles which object ids may be edited and which
 * are locked. It then gathers the active requirements as goals and attaches fixed budget and data
 * policies plus copies of the images.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;

namespace TorviNia.AiClient.Assisted;

public static class CadAssistedSubmissionFactory
{
    /// <summary>
    /// A "create" scope becomes "document" here, so feedback edits the existing document instead of
    /// starting from an empty one. SourceTaskId is the id of the last task whose output was
    /// generated, or null if there is none.
    /// </summary>
    public static CadAssistedSubmission Feedback(CadProjectSnapshot current,string instruction,string liveParentJobId,string scope,CadCapabilityManifest capabilities,Dictionary<string,byte[]> images)=>Create(current,instruction,liveParentJobId,scope=="create"?"document":scope,capabilities,images) with{SourceTaskId=current.Document.DesignData?.Tasks?.LastOrDefault(x=>x.OutputStatus=="generated")?.TaskId};

    public static CadAssistedSubmission Create(CadProjectSnapshot current,string instruction,string parentJobId,string scope,
        CadCapabilityManifest capabilities,Dictionary<string,byte[]> images)
    {
        // Snapshots with a read-only reason are rejected, and so is any scope other than the three
        // listed.
        if(current.ReadOnlyReason is not null || scope is not ("create" or "selection" or "document"))
            throw new InvalidOperationException("EDIT_SCOPE_UNAVAILABLE");
        // Only a new job with no parent starts from an empty document with a fresh project id and
        // no business metadata.
        var snapshot=scope=="create" && parentJobId is null?current with{Document=CadDocument.Empty with{ProjectId=Guid.NewGuid()},BusinessMetadata=null}:current;
        var document=snapshot.Document;
        // Members of locked groups count as locked even when the objects themselves are not.
        var locked=document.Objects.Where(x=>x.IsLocked).Select(x=>x.Id).Concat(
            document.Groups.Where(x=>x.IsLocked).SelectMany(x=>x.MemberObjectIds)).Distinct().ToArray();
        // Locked ids are removed from both scopes, so a selection made entirely of locked objects
        // fails the check below.
        var selected=    (scope == "selection" ? document.SelectedObjectIds
        : document.Objects.Select(x => x.Id)).Except(locked).ToArray();
        if(scope=="selection" && selected.Length==0)
            throw new InvalidOperationException("EDIT_SCOPE_UNAVAILABLE");
        // Parameter operations are offered only when the document has a procedural program.
        var operations=document.Procedural is null ? new[]{"replace_design"}
            :new[]{"replace_design"}.Concat(CadAssistedOutputValidator.ParameterOperations).ToArray();
        var authorization=new CadEditAuthorization("human",selected,
            document.Procedural?.Program.Nodes.Select(x=>x.Id).ToArray()??[],locked,[],operations,true);
        var active=document.DesignData?.DesignSemantics.ActiveRequirementSet;
        // With no active requirement set, every active requirement becomes a goal; missing kind,
        // priority and policy fall back to the defaults given.
        var goals=document.DesignData?.DesignSemantics.Requirements
            .Where(x=>x.Active&&(active is null||active.RequirementIds.Contains(x.Id,StringComparer.Ordinal)))
            .Select(x=>new CadTaskGoal(x.Id,x.Id,x.SourceInputId,x.Text,x.Kind??"acceptance",
                x.Priority??50,x.VerificationPolicyId??"human_review",null,null,null,null))
            .ToArray()??[];
        // OriginProjectId comes from the incoming document, so it keeps the old id even when the
        // snapshot was replaced with a fresh one; images are copied into new arrays under ordinal
        // keys.
        return new CadAssistedSubmission(snapshot,instruction,parentJobId,capabilities,authorization,
            new CadGoalSet(1,goals),CadDesignRecordService.Assumptions(document),
            new CadJobBudget(1,1,2_097_152,8192,180,1,"local-development"),
            new CadJobDataPolicy(images.Count>0,true,"official"),images.ToDictionary(x=>x.Key,x=>x.Value.ToArray(),StringComparer.Ordinal)){OriginProjectId=current.Document.ProjectId};
    }
}
