/*
 * Accepts a candidate CAD snapshot into a cloud project in resumable steps, or returns a local
 * copy when the cached capabilities do not mark cloudProjects as true. An entry in
 * CloudAcceptances, keyed by job and save-as-new mode, holds the project id, the command Guids and
 * both requests. The record is saved before any gateway call and after each confirmed step, so a
 * retry reuses the same ids and skips steps already recorded. The returned snapshot carries the
 * accepted cloud head.
 */
using System.Buffers.Binary;
using System.Text.Json;
using TorviNia.AiClient.Unified;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
namespace Brinelor.Desktop.AiCad;
public sealed partial class AiCadUnifiedWorkspace:IDisposable{
    private async Task<CadProjectSnapshot> SaveCloudAcceptedAsync(Record record,CadProjectSnapshot candidate,bool asNew,CadUnifiedJob? selected,CancellationToken token){
        // Capabilities are fetched only when the cached set lacks a cloudProjects property, and
        // they are persisted before being read below.
        if(record.Capabilities is { }prior&&prior.TryGetProperty("cloudProjects",out var prior_cloud)){}else{
            record.Capabilities=await gateway.CapabilitiesAsync(token);
            Check(record);await Save(record,token);
        }
        if(record.Capabilities is { }cap&&cap.TryGetProperty("cloudProjects",out var cloud)&&cloud.ValueKind==JsonValueKind.True){
            var job=selected??record.Job??throw new InvalidDataException("缺少候选任务。");
            var a=record.CloudAcceptances.SingleOrDefault(x=>x.Job==job.Id&&x.AsNewProject==asNew);
            if(a is null){
                // An unresolved entry for the same job in the other mode blocks this one, so that
                // both modes cannot be pending at once.
                if(record.CloudAcceptances.SingleOrDefault(x=>x.Job==job.Id&&x.AsNewProject==!asNew)is { Conflict:false,Accepted:null })
                    throw new InvalidOperationException("原接受操作结果尚未核实，请先恢复原操作，再选择另存。");
                CadCloudProject? current;Guid project;
                if(asNew){
                    current=null;project=Guid.NewGuid();
                }else{
                    // The head comes from the baseline's CadQuery, then its OperationsSource, then
                    // the newest accepted head whose Id matches the candidate's project.
                    current=record.Baseline.Document.CadQuery?.CloudHead
                        ??record.Baseline.Document.OperationsSource?.CloudHead
                        ??record.CloudAcceptances.Select(x=>x.Accepted).OfType<CadCloudProject>()
                            .Where(head=>head.Id==candidate.Document.ProjectId)
                            .OrderByDescending(head=>head.Version).FirstOrDefault();
                    project=current?.Id??candidate.Document.ProjectId;
                }
                var revisionId=Guid.NewGuid();
                a=new()
                {
                    Job=job.Id,Project=project,AsNewProject=asNew,RevisionCommand=Guid.NewGuid(),
                    RevisionRequest=new(revisionId,job.Id,current?.HeadRevisionId),HeadCommand=Guid.NewGuid(),
                    HeadRequest=new(revisionId,current?.Version??1,current?.HeadRevisionId,current?.HeadHash)
                };
                record.CloudAcceptances.Add(a);
                await Save(record,token);
            }
            if(a.Conflict)throw new InvalidOperationException("云端工程已有新版本，此候选已保留。请放入新工程，避免覆盖另一台设备的修改。");
            if(!a.RevisionCreated){
                var revision=await gateway.CreateRevisionAsync(a.Project,a.RevisionCommand,a.RevisionRequest!,token);
                Check(record);
                // Each echoed field must match the stored request and the job, or the revision is
                // not marked created.
                if(revision.ProjectId!=a.Project||revision.Id!=a.RevisionRequest!.RevisionId||revision.JobId!=job.Id||revision.SourceHash!=job.InputHash)
                    throw new InvalidDataException("CLOUD_REVISION_RESPONSE_MISMATCH");
                a.RevisionCreated=true;
                await Save(record,token);
            }
            if(a.Accepted is null){
                try{
                    var final=await gateway.AcceptHeadAsync(a.Project,a.HeadCommand,a.HeadRequest!,token);
                    Check(record);
                    if(final.Id!=a.Project||final.HeadRevisionId!=a.RevisionRequest!.RevisionId||
                        final.Version!=a.HeadRequest!.ExpectedVersion+1||!CadCanonicalJson.IsHash(final.HeadHash))
                        throw new InvalidDataException("CLOUD_HEAD_RESPONSE_MISMATCH");
                    a.Accepted=final;
                    await Save(record,token);
                }catch(CadUnifiedException caught)when(caught.Code=="PROJECT_HEAD_CONFLICT"){
                    // Saving the conflict flag makes later calls stop at the earlier check without
                    // contacting the gateway again.
                    a.Conflict=true;
                    await Save(record,token);
                    throw new InvalidOperationException("云端工程已有新版本，此候选已保留。请放入新工程，避免覆盖另一台设备的修改。");
                }
            }
            var projected=candidate.Document;
            // A save as new takes the cloud project id and restarts the revision at 0.
            if(asNew)projected=projected with{ProjectId=a.Project,Revision=0};
            // A native CadQuery receives the head; otherwise OperationsSource does and must not be
            // null.
            var accepted=candidate with{Document=projected.CadQuery is{IsNative:true}query
                ?projected with{CadQuery=query with{CloudHead=a.Accepted}}
                :projected with{OperationsSource=projected.OperationsSource! with{CloudHead=a.Accepted}}};
            return accepted;
        }
        // Without cloud support, a save as new only gets a fresh local project id.
        return asNew
            ?candidate with{Document=candidate.Document with{ProjectId=Guid.NewGuid(),Revision=0}}
            :candidate;
    }
}
