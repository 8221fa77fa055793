/*
 * Keeps a cloud design's local record in step with server change events, and uploads saved CAD
 * project files through resumable upload records stored on disk for each account. ObserveAsync
 * loops while the signed-in account stays the same. Each pass reloads the record under the shared
 * gate, stores an event cursor for each service, and calls the caller's callback after every
 * snapshot refresh. Uploads write a FileTransfer JSON record and the payload bytes before
 * delivery, so later calls can resume or renew them. DeliverFile turns server expiry and closure
 * codes into persisted flags. Each disk step rechecks that the captured owner is still the
 * signed-in, non-guest account.
 */
using Brinelor.Desktop;
using Brinelor.Desktop.AiCad;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.AiCad.Models;
using TorviNia.AiClient.Unified;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.AiCad;

public sealed partial class AiCadUnifiedWorkspace : IDisposable
{
    /// <summary>
    /// Runs until the token is cancelled, the account changes or the record reports a cloud close
    /// reason, calling changed after each refresh so the caller can re-read state.
    /// </summary>
    public async Task ObserveAsync(string id,Func<CancellationToken,Task> changed,CancellationToken token){
        // The account is captured once, and every gated step compares it with Account again, so
        // events seen under one login never write into another account's records.
        string account=Account;
        // Returns false instead of throwing when the callback hits a read failure, which turns
        // into a 15 s backoff. Cancellation and other errors still propagate.
        async Task<bool> Notify(){try{await changed(token);return true;}catch(Exception error)when(AiCadProgressFailure.IsReadFailure(error)&&!token.IsCancellationRequested){return false;}}
        // This gateway is bound to the captured account rather than to Account, so the event
        // stream keeps the identity the loop started with.
        CadUnifiedGateway observer=new(http,_=>Task.FromResult(account),null,AiCadFeature.IsEnabled,allowLocalDevelopment,allowLocalDevelopment?null:SharedAuthorizedSend,null);
        // Each pass reloads the record under the gate. A closed record gets one last callback,
        // then observing ends. Otherwise the loop fetches the stream marker outside the gate, then
        // reloads to see whether the target moved meanwhile. The cursor key is the service address
        // plus the stream id. A stored cursor wins; otherwise the marker's next sequence is used
        // after a good read, else 0. Events then stream for at most 15 s, and each notice reloads,
        // refreshes and saves the cursor. A moved target, a failed read or callback, or a stream
        // that ends early with no notices causes a 15 s pause.
        while(!token.IsCancellationRequested&&account==Account){var backoff=false;if(LoginRequired){await Task.Delay(TimeSpan.FromSeconds(15),token);continue;}try{long cursor=0;string key="";bool snapshotChangedTarget=false;bool closed=false;(string Stream,Guid SubjectId)? target;Record record;await gate.WaitAsync(token);try{if(account!=Account)break;requestAccount=account;record=await Load(id,token,true);backoff=!await RefreshReadSnapshot(record,token);Check(record);closed=record.CloudClosedReason!=null;target=EventTarget(record);}finally{gate.Release();}if(closed){await Notify();break;}if(target is {} selected){var marker=await observer.EventMarkerAsync(selected.Stream,selected.SubjectId,token);await gate.WaitAsync(token);try{if(account!=Account)break;requestAccount=account;record=await Load(id,token,true);var read=await RefreshReadSnapshot(record,token);Check(record);backoff|=!read;var current=EventTarget(record);snapshotChangedTarget=!current.HasValue||current.Value.Stream!=selected.Stream||current.Value.SubjectId!=selected.SubjectId;key=host.CurrentServiceBaseAddress.AbsoluteUri+"|"+marker.StreamId;cursor=record.EventCursors.TryGetValue(key,out var stored)?stored:read?marker.NextSequence:0;if(read){record.EventCursors[key]=cursor;await Save(record,token);}}finally{gate.Release();}}if(target is {} selected2){var failedBeforeWait=backoff;backoff=failedBeforeWait|!await Notify();token.ThrowIfCancellationRequested();if(snapshotChangedTarget||backoff){if(backoff)await Task.Delay(TimeSpan.FromSeconds(15),token);continue;}using var cycle=CancellationTokenSource.CreateLinkedTokenSource(token);cycle.CancelAfter(TimeSpan.FromSeconds(15));var receivedNotice=false;try{await foreach(var notice in observer.ObserveEventsAsync(selected2.Stream,selected2.SubjectId,cursor,cycle.Token)){receivedNotice=true;await gate.WaitAsync(token);bool snapshotRead=false;try{if(account!=Account)return;requestAccount=account;record=await Load(id,token,true);var after=EventTarget(record);snapshotChangedTarget=!after.HasValue||after.Value.Stream!=selected2.Stream||after.Value.SubjectId!=selected2.SubjectId;if(!snapshotChangedTarget){var markerAfterNotice=notice.ResyncRequired?await observer.EventMarkerAsync(selected2.Stream,selected2.SubjectId,token):null;snapshotRead=await RefreshReadSnapshot(record,token);Check(record);var afterFresh=EventTarget(record);snapshotChangedTarget=!afterFresh.HasValue||afterFresh.Value.Stream!=selected2.Stream||afterFresh.Value.SubjectId!=selected2.SubjectId;if(snapshotRead){record.EventCursors[key]=markerAfterNotice?.NextSequence??notice.Sequence;await Save(record,token);AiCadLog.Information("[Unified CAD] 事件快照同步 id={DesignId} stream={Stream} sequence={Sequence} resync={Resync}",id,selected2.Stream,record.EventCursors[key],notice.ResyncRequired);}}}finally{gate.Release();}var snapshotBackoff=backoff;backoff=snapshotBackoff|!await Notify();if(snapshotChangedTarget||!snapshotRead||backoff){backoff|=!snapshotRead;break;}}}catch(OperationCanceledException)when(!token.IsCancellationRequested&&cycle.IsCancellationRequested){}backoff|=!receivedNotice&&!cycle.IsCancellationRequested;}else backoff=true;}catch(OperationCanceledException)when(token.IsCancellationRequested||account!=Account){break;}catch(Exception error)when(AiCadProgressFailure.IsReadFailure(error)){var issue=AiCadProgressFailure.Describe(error,"event_notification");AiCadLog.Warning("[Unified CAD] 通知通道待恢复 id={DesignId} kind={Kind} code={Code} status={Status}",id,issue.Kind,issue.Code,issue.HttpStatus);if(account!=Account)return;await Notify();backoff=true;}if(backoff)await Task.Delay(TimeSpan.FromSeconds(15),token);}
    }

    /// <summary>
    /// Each upload record lives at files/&lt;upload id in N format&gt;.json under the owner's root.
    /// ReadTransfers relies on this exact path.
    /// </summary>
    private string TransferPath(string owner, Guid id) => Path.Combine(RootFor(owner), "files", id.ToString("N") + ".json");
    /// <summary>
    /// Runs after every await that touches disk or the network, so a sign-out or account switch
    /// mid-operation aborts as a cancellation instead of writing into the wrong account.
    /// </summary>
    private void CheckFileOwner(string owner){if(owner!=Account||owner=="guest")throw new OperationCanceledException("请使用原国内账号恢复此操作。");}
    /// <summary>
    /// Writes a sibling .tmp file and forces it to disk with Flush(true). It rechecks the owner and
    /// only then moves the file over the target. A reader therefore sees the old file or the
    /// complete new one, never a partial write.
    /// </summary>
    private async Task WritePrivate(string owner,string path,byte[] bytes,CancellationToken token){CheckFileOwner(owner);Directory.CreateDirectory(Path.GetDirectoryName(path)!);string temporary=path+".tmp";await using(var stream=new FileStream(temporary,FileMode.Create,FileAccess.Write,FileShare.None,8192,FileOptions.Asynchronous)){await stream.WriteAsync(bytes,token);await stream.FlushAsync(token);stream.Flush(true);}CheckFileOwner(owner);File.Move(temporary,path,true);}
    /// <summary>
    /// The record is keyed by its own account and upload id, not by the current Account.
    /// WritePrivate's owner check then rejects saves for another account.
    /// </summary>
    private Task SaveTransfer(FileTransfer transfer,CancellationToken token)=>WritePrivate(transfer.Account,TransferPath(transfer.Account,transfer.Request.UploadId),System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(transfer,Json),token);
    /// <summary>
    /// Loads every upload record for the owner. The payload and temporary files end in other
    /// suffixes, so the *.json filter skips them.
    /// </summary>
    private async Task<FileTransfer[]> ReadTransfers(string owner,CancellationToken token)
    {
        CheckFileOwner(owner);
        string root=Path.Combine(RootFor(owner),"files");
        if(!Directory.Exists(root))return Array.Empty<FileTransfer>();
        var result=new List<FileTransfer>();
        foreach(string path in Directory.EnumerateFiles(root,"*.json"))
        {
            // A file that deserializes to null fails the whole read rather than being skipped.
            var transfer=System.Text.Json.JsonSerializer.Deserialize<FileTransfer>(await File.ReadAllBytesAsync(path,token),Json)??throw new InvalidDataException("上传记录损坏。");
            CheckFileOwner(owner);
            // A record whose account or file name disagrees with its contents also aborts the
            // read, so a moved or copied record can't be served under another identity.
            if(transfer.Account!=owner||path!=TransferPath(owner,transfer.Request.UploadId))throw new InvalidDataException("上传身份不匹配。");
            result.Add(transfer);
        }
        return result.ToArray();
    }
    /// <summary>
    /// Guards that cloud files are enabled in this build and that the server's capabilities report
    /// projectFilesV8 as literally true. A missing or non-boolean value also throws.
    /// </summary>
    private async Task RequireFiles(string owner,CancellationToken token)
    {
        if(!Enabled)throw new InvalidOperationException("当前版本未启用此云端服务。");
        var capabilities=await gateway.CapabilitiesAsync(token);
        CheckFileOwner(owner);
        if(!capabilities.TryGetProperty("projectFilesV8",out var v)||v.ValueKind!=JsonValueKind.True)throw new InvalidOperationException("服务器尚未开放完整工程上传，请保留本机文件。");
    }
    /// <summary>
    /// Lists uploads still in flight: not recovery-only, not retired, not yet accepted, and not
    /// superseded by a completed fork.
    /// </summary>
    public async Task<IReadOnlyList<AiCadFileTransfer>> PendingFilesAsync(CancellationToken token=default)
    {
        string owner=Account;
        await gate.WaitAsync(token);
        try{return (await ReadTransfers(owner,token)).Where(p=>!p.RecoverySourceOnly&&!p.Retired&&p.Accepted==null&&p.Fork?.Completed!=true).Select(p=>new AiCadFileTransfer(p.Request.UploadId,p.Request.FileName,p.LocalProject,p.Conflict,p.Expired,p.Request.ProjectId,p.Closed,p.ClosedReason)).ToArray();}finally{gate.Release();}
    }
    /// <summary>
    /// Sends the project's saved cloud file. It resumes an unaccepted upload if one exists, reuses
    /// an accepted upload with the same bytes and name, or else starts a new one.
    /// </summary>
    public async Task<CadCloudFile> UploadFileAsync(string projectId,CancellationToken token=default)
    {
        string owner=Account;
        await gate.WaitAsync(token);
        try
        {
            CheckFileOwner(owner);
            requestAccount=owner;
            var transfers=await ReadTransfers(owner,token);
            // SingleOrDefault throws if two open uploads exist for one project, so that state
            // surfaces as an error.
            var pending=transfers.SingleOrDefault(p=>p.LocalProject==projectId&&p.Accepted==null&&!p.Retired);
            // A resumed upload sends the bytes captured when it was created, not the file as it is
            // now.
            if(pending!=null)return await DeliverFile(pending,token);
            var project=projects.Find(projectId)??throw new InvalidOperationException("本机工程不存在。");
            // Only a clean, saved project with a known save location can be uploaded, so the bytes
            // match what the editor last wrote.
            if(project.Dirty!=AiCadDirtyReason.None||project.SavedAt is not {} modified||project.SavedLocationToken==null)throw new InvalidOperationException("请先在编辑器中保存完整工程，再上传。");
            string location=project.CloudFileToken??throw new InvalidOperationException("此工程没有可上传的共享格式文件，请重新保存。");
            byte[] bytes=await ReadSavedBytes(location,token);CheckFileOwner(owner);
            // The limit is 50 × 1024 × 1024 = 52,428,800 bytes; an empty file is rejected too.
            if(bytes.Length<=0||bytes.Length>50*1024*1024)throw new InvalidDataException("工程文件必须不超过 50 MiB。");
            using var stream=new MemoryStream(bytes,false);var snapshot=await CadProjectSerializer.LoadSnapshotAsync(stream,token);CheckFileOwner(owner);
            CadOperationsSource? source=snapshot.Document.OperationsSource;
            // The operations source's cloud head is used only when it names this cloud service;
            // otherwise the head comes from the CadQuery document.
            var cloudHead=source?.CloudServiceId=="ai-cad-server-cn"?source.CloudHead:snapshot.Document.CadQuery?.CloudHead;
            // A missing head or head revision both throw here, so cloudHead is non-null from the
            // next line on.
            Guid? revision=cloudHead?.HeadRevisionId??throw new InvalidOperationException("此文件尚未关联当前云端的源版本。");
            if(cloudHead.Id!=snapshot.Document.ProjectId)throw new InvalidOperationException("此文件尚未关联当前云端的源版本。");
            if(source!=null)source.Validate(snapshot.Document);else snapshot.Document.CadQuery.Validate(snapshot.Document);
            var saved=await projects.ReadSnapshotAsync(project,token);CheckFileOwner(owner);
            // Rejects a file on disk that no longer matches the project's stored snapshot, for
            // example one edited outside the app.
            if(!CadProjectSerializer.AreStorageEquivalent(saved,snapshot))throw new InvalidDataException("保存文件与本机工程状态不一致，请重新保存。");
            string hash=CadCanonicalJson.ResourceHash(bytes);
            var previous=transfers.LastOrDefault(p=>p.LocalProject==projectId&&p.Request.Sha256==hash&&p.Request.FileName==project.CloudFileName&&p.Accepted!=null&&!p.Retired);
            // Before reusing an accepted upload, the server copy is checked by id and hash. If the
            // server reports it expired, the record is closed and retired, and a fresh upload
            // follows.
            if(previous!=null)try{var accepted=await gateway.FileAsync(previous.Request.ProjectId,previous.Request.UploadId,token);CheckFileOwner(owner);if(accepted.Id!=previous.Request.UploadId||accepted.Sha256!=hash)throw new InvalidDataException("FILE_RESPONSE_MISMATCH");return await DeliverFile(previous,token);}catch(CadUnifiedException x)when(x.Code=="PROJECT_FILE_EXPIRED"){CheckFileOwner(owner);previous.Closed=true;previous.Retired=true;await SaveTransfer(previous,token);}
            // With no known head, the baseline is version 1 of the cloud project.
            // SynchronizeSavedFileAsync later compares against this baseline.
            var baseline=project.CloudFileHead??new CadCloudFileHead(cloudHead.Id,1,null,null);
            if(baseline.ProjectId!=cloudHead.Id)throw new InvalidDataException("云端文件基线不匹配。");
            var request=new CadProjectUploadRequest(Guid.NewGuid(),cloudHead.Id,revision.Value,cloudHead.Version,project.CloudFileName,bytes.Length,hash);
            pending=new FileTransfer{Account=owner,LocalProject=projectId,Location=location,Baseline=baseline,Request=request};
            // The payload is written before the record, so any record that ReadTransfers finds
            // should already have its bytes beside it.
            await WritePrivate(owner,TransferPath(owner,request.UploadId)+".selritia",bytes,token);await SaveTransfer(pending,token);
            return await DeliverFile(pending,token);
        }finally{gate.Release();}
    }

    /// <summary>
    /// Brings the project's cloud file up to date and returns the accepted head, or null while an
    /// upload is in conflict.
    /// </summary>
    public async Task<CadCloudFileHead?> SynchronizeSavedFileAsync(string projectId,CancellationToken token=default)
    {
        string owner=Account;
        var marker=projects.Find(projectId);
        if(marker!=null)
        {
            var snapshot=await projects.ReadSnapshotAsync(marker,token);
            CheckFileOwner(owner);
            // A project tied to a cloud job first gets up to 5 s to fetch that drawing. A timeout
            // is ignored, but caller cancellation is not.
            if(snapshot.Document.CadQuery?.CloudJobId is {} referenceId)
            {
                using var referenceDeadline=CancellationTokenSource.CreateLinkedTokenSource(token);
                referenceDeadline.CancelAfter(TimeSpan.FromSeconds(5));
                try{await DrawingAsync(null,referenceId,referenceDeadline.Token);}catch(OperationCanceledException)when(!token.IsCancellationRequested){}
                CheckFileOwner(owner);
            }
        }
        var pending=(await PendingFilesAsync(token)).SingleOrDefault(p=>p.LocalProjectId==projectId);
        CheckFileOwner(owner);
        // A conflicted upload is left for the user to resolve, so no upload is attempted.
        if(pending?.Conflict??false)return null;
        CadCloudFile delivered;
        try
        {
            if(pending?.Closed??false)
            {
                // A project that expired or was deleted on the server can't take new uploads, so
                // this surfaces as HTTP 410.
                if(pending.ClosedReason is "PROJECT_EXPIRED" or "PROJECT_DELETED")throw new CadUnifiedException(pending.ClosedReason!,410);
                await RetireClosedFileAsync(pending.Id,token);CheckFileOwner(owner);
            }
            // An expired but still open upload is renewed in place. In every other case, including
            // after retiring a closed one, UploadFileAsync decides.
            delivered=pending is {Expired:true,Closed:false}
                ?await RenewFileAsync(pending.Id,token)
                :await UploadFileAsync(projectId,token);
        }
        catch(CadUnifiedException x)when(x.Code is "UPLOAD_EXPIRED" or "UPLOAD_CLOSED"or "PROJECT_FILE_EXPIRED")
        {
            CheckFileOwner(owner);
            // DeliverFile has already persisted the expired or closed flag, so the re-read record
            // decides between a fresh upload and a renewal. Single throws if the record is gone.
            var current=(await PendingFilesAsync(token)).Single(p=>p.LocalProjectId==projectId);
            if(current.Closed){await RetireClosedFileAsync(current.Id,token);CheckFileOwner(owner);delivered=await UploadFileAsync(projectId,token);}
            else delivered=await RenewFileAsync(current.Id,token);
        }
        await gate.WaitAsync(token);
        bool newer;
        try
        {
            CheckFileOwner(owner);
            var transfers=await ReadTransfers(owner,token);var original=transfers.Single(p=>p.Request.UploadId==delivered.Id);
            var latest=projects.Find(projectId);
            // Detects a save made after the upload was prepared. The project is clean, the upload
            // is accepted, and the file on disk now hashes differently.
            newer=latest!=null&&latest.Dirty==AiCadDirtyReason.None&&latest.CloudFileToken is {} location&&original.Accepted!=null&&CadCanonicalJson.ResourceHash(await ReadSavedBytes(location,token))!=original.Request.Sha256;CheckFileOwner(owner);
            // Advances the project's cloud head to the accepted one, but only if no one changed
            // the project meanwhile and its head still matches the upload's baseline. A missing
            // head counts as baseline version 1.
            if(newer&&projects.Find(projectId)==latest&&(latest!.CloudFileHead==original.Baseline||latest.CloudFileHead==null&&original.Baseline.Version==1))projects.Upsert(latest with{CloudFileHead=original.Accepted!});
        }finally{gate.Release();}
        // UploadFileAsync takes the gate itself, so this second upload of the newer bytes happens
        // after the gate is released.
        if(newer){CheckFileOwner(owner);delivered=await UploadFileAsync(projectId,token);}
        await gate.WaitAsync(token);
        // Returns the head that the server accepted for whichever upload was delivered last.
        try{CheckFileOwner(owner);return (await ReadTransfers(owner,token)).Single(p=>p.Request.UploadId==delivered.Id).Accepted!;}finally{gate.Release();}
    }

    /// <summary>
    /// Continues one specific upload by its id and throws if no record for it exists.
    /// </summary>
    public async Task<CadCloudFile> ResumeFileAsync(Guid id,CancellationToken token=default)
    {
        string owner=Account;
        await gate.WaitAsync(token);
        try
        {
            CheckFileOwner(owner);
            requestAccount=owner;
            var pending=(await ReadTransfers(owner,token)).SingleOrDefault(p=>p.Request.UploadId==id)??throw new InvalidDataException("原上传记录不存在。");
            return await DeliverFile(pending,token);
        }finally{gate.Release();}
    }
    /// <summary>
    /// Persists server-reported expiry or closure on the record before rethrowing. Closure clears
    /// Expired and any renewal command, so a closed upload is never renewed.
    /// </summary>
    private async Task<CadCloudFile> DeliverFile(FileTransfer pending,CancellationToken token)
    {
        try{return await DeliverFileCore(pending,token);}
        catch(CadUnifiedException ex)when(ex.Code=="UPLOAD_EXPIRED")
        {CheckFileOwner(pending.Account);pending.Expired=true;await SaveTransfer(pending,token);throw;}
        catch(CadUnifiedException ex)when(ex.Code is "UPLOAD_CLOSED"or "PROJECT_FILE_EXPIRED"or "PROJECT_EXPIRED"or "PROJECT_DELETED")
        {CheckFileOwner(pending.Account);pending.Closed=true;pending.ClosedReason=ex.Code;pending.Expired=false;pending.RenewalCommand=null;await SaveTransfer(pending,token);throw;}
    }
}
