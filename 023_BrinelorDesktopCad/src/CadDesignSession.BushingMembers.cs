/*
 * Holds session checks for two things: B-rep source edits and the bushing part-set template. A
 * B-rep edit is guarded by a ticket. ValidateBrepTicket compares it with the session's registered
 * edit, project, generations, target object and source, then parses and scope-checks the source
 * JSON; CommitBrepFailure stores a failed build against that source. The bushing path follows the
 * bearing housing one with a single "bushing" role: member, identity, lock and migration checks, a
 * ticket taken before generation and rechecked at commit, and a version plan chosen against a base
 * instance. It also supplies the checks used when saving, freezing and copying a bushing.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.Bushing;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>
    /// A failed build is still recorded. For an edit of an existing source, that source is replaced
    /// by one carrying the new JSON, its fingerprint and the error, and the edit is then closed. An
    /// edit with no source (a new object) is only cancelled, and nothing is written.
    /// </summary>
    public void CommitBrepFailure(CadBrepEditTicket ticket,string sourceJson,CadBrepBuildError error,Guid? continuousEdit=null){
ValidateBrepTicket(ticket,sourceJson);
var source=ticket.Source;if(source is null){CancelBrepEdit(ticket);return;}
var failed=source with{SourceJson=sourceJson,SourceFingerprint=CadBrepDocumentState.Fingerprint(sourceJson),Error=error};
// Only the source with the ticket's object id is swapped; the others keep their order.
Commit(Document with{Brep=Document.Brep with{Sources=Document.Brep.Sources.Select(x=>x.ObjectId==ticket.ObjectId?failed:x).ToArray()}},continuousEdit:continuousEdit);
CancelBrepEdit(ticket);
}
/// <summary>
/// True as soon as the document holds one B-rep source; a missing Brep state or source list gives
/// false.
/// </summary>
public bool IsOrdinaryGeometryBlockedByBrep => Document.Brep?.Sources?.Count>0==true;
public void EnsureOrdinaryGeometryAllowed(){if(IsOrdinaryGeometryBlockedByBrep)throw new CadOrdinaryGeometryBlockedException();}
/// <summary>
/// Matches on the exact message, and subclasses of InvalidOperationException match too.
/// </summary>
internal static bool IsBrepPreservationRejection(Exception error)=>error is InvalidOperationException && error.Message=="BREP_SOURCE_PRESERVATION_REQUIRED";
public bool IsBrepMixedProgramBlocked=>Document.Procedural!=null||Document.CadQuery!=null||Document.OperationsSource!=null;
/// <summary>
/// B-rep writes need write access and no other draft, proposal or gesture in progress; a native
/// draft is allowed only if it permits independent formal edits. The document must also have no
/// procedural, CadQuery or operations program. Each failure throws its own code.
/// </summary>
private void EnsureBrepWritable(){EnsureWritable();if(_commandDraft!=null||_templateProposal!=null||_gestureStartDocument!=null||(_nativeDraft is not null && !_nativeDraft.AllowsIndependentFormalEdits))throw new InvalidOperationException("BREP_OTHER_EDIT_ACTIVE");if(IsBrepMixedProgramBlocked)throw new InvalidOperationException("BREP_MIXED_PROGRAM_UNSUPPORTED");}
private void ValidateBrepTicket(CadBrepEditTicket ticket,string raw){
EnsureBrepWritable();
// The ticket must be the very object registered for this object id, so reopening an edit voids
// older tickets. It must also match the project, the load and history generations and the active
// item, and that item must exist once and be unlocked.
if(!_brepEdits.TryGetValue(ticket.ObjectId,out var current)||!ReferenceEquals(current,ticket)||ticket.ProjectId!=Document.ProjectId||ticket.Load!=ProjectLoadGeneration||ticket.History!=_brepHistoryGeneration||ticket.ItemId!=Document.ActiveItemId|| Items.SingleOrDefault(x=>x.Id==ticket.ItemId) is not { IsLocked:false })throw new InvalidOperationException("BREP_EDIT_STALE");
var source=Document.Brep?.Sources.SingleOrDefault(x=>x.ObjectId==ticket.ObjectId);var existing=Document.Objects.SingleOrDefault(x=>x.Id==ticket.ObjectId);
// The target must be unchanged: the source record is the same reference, and the object exists
// exactly when the ticket had an original. An existing object must still belong to the item, be
// unlocked, sit in no locked group and keep the same MeshData reference.
if(!ReferenceEquals(source,ticket.Source)||(existing is null)!=(ticket.Original is null)||(existing is not null&&(existing.ItemId!=ticket.ItemId||existing.IsLocked||Document.Groups.Any(x=>x.IsLocked&&x.MemberObjectIds.Contains(existing.Id))||!ReferenceEquals(existing.MeshData,ticket.Original!.MeshData))))throw new InvalidOperationException("BREP_TARGET_CHANGED");
// The limit counts UTF-16 characters, 64 × 1024 × 1024 = 67,108,864, not bytes.
if(raw.Length>64*1024*1024)throw new InvalidDataException("BREP_SOURCE_LIMIT");
// A JSON null body deserializes to null and is rejected as empty.
var program=JsonSerializer.Deserialize<CadBrepProgram>(raw,BrepJson) ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
program.Validate();
// The program must name the ticket's project and item. Over an existing source, its revision may
// not fall, and an equal revision must carry identical text. With stored revision 5: revision 4
// fails, revision 5 with a different fingerprint fails, and the same text or revision 6 passes.
if(program.Project!=ticket.ProjectId || program.Item!=ticket.ItemId || (ticket.Source is not null && (program.Revision<ticket.Source.ReadProgram().Revision || (CadBrepDocumentState.Fingerprint(raw)!=ticket.Source.SourceFingerprint && program.Revision==ticket.Source.ReadProgram().Revision))))throw new InvalidOperationException("BREP_SOURCE_SCOPE");
}
/// <summary>
/// Drops the sources of the given objects. When none remain, or the state is null, it returns null
/// instead of an empty state.
/// </summary>
private static CadBrepDocumentState? RemoveBrepSources(CadBrepDocumentState? state,IReadOnlySet<Guid> objects)=>state?.Sources.Where(x=>!objects.Contains(x.ObjectId)).ToArray() is {Length:>0} sources? state with{Sources=sources}:null;
    /// <summary>
    /// Applies the bearing housing member test with one expected role, "bushing": it returns null
    /// for other templates or for one live bushing output. The count test of 1 catches a repeated
    /// "bushing" output, and a missing member outranks foreign roles in the message.
    /// </summary>
    public static string? BushingMemberProblem(CadDocument document, CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(instance);
        if (instance.TemplateId != "engineering-parts.bushing")
            return null;
        var known = (document.Items ?? Array.Empty<CadDesignItem>()).Select(i => i.Id).ToHashSet();
        var primary = instance.Output("bushing");
        var missing = primary is null || primary.ItemId == Guid.Empty || !known.Contains(primary.ItemId);
        var foreign = instance.Outputs.Where(o => o.Role != "bushing").Select(o => o.Role).ToList();
        if (!missing && foreign.Count == 0 && instance.Outputs.Count == 1)
            return null;
        var noun = missing
            ? "缺少轴套成员物品"
            : foreign.Count > 0
                ? "多出不属于轴套的成员（" + string.Join("、", foreign) + "）"
                : "成员与轴套不一致";
        return $"「{instance.SuiteName}」{noun}——不能保存或输出该实例（不静默重建，先撤销或重新打开该模板）";
    }
/// <summary>
/// An identity that is not Ready blocks detaching or copying first, with advice chosen by whether
/// the state is "invalid". Only a ready identity is rechecked, and a failing recheck gives the
/// other message.
/// </summary>
public static string? BushingIdentityProblem(CadPartSetTemplateInstance instance){
ArgumentNullException.ThrowIfNull(instance);
if(instance.TemplateId!="engineering-parts.bushing")return null;
var identity=BushingGenerator.Identity(instance);
if(!identity.Ready)return $"「{instance.SuiteName}」{BushingParameterResolver.IdentityStateName(identity)}（{BushingParameterResolver.IdentityWhy(identity)}）：不能解除模板关联或复制为普通物品——{(identity.State=="invalid"?"先修正当前问题（不借冻结绕过当前检查）":"当前资格与历史结论分开：编号、版本、签名、历史输出与旧记录保留，不静默填默认、不自动迁移")}";
var recheck=BushingGenerator.Recheck(instance);
return recheck is null?null:$"「{instance.SuiteName}」{recheck.Why}：不能解除模板关联或复制为普通物品——独立副本会冻结当前几何，它按当前条件检查不通过（不借冻结绕过检查）；先在模板中修正";
}
/// <summary>
/// Same rule as BearingHousingNeedsMigration: pending and unknown always migrate, and invalid
/// migrates only under an older geometry rule.
/// </summary>
public static bool BushingNeedsMigration(BushingIdentityState state)
{
    ArgumentNullException.ThrowIfNull(state);
    return state.State is "pending" or "unknown" ||
        (state.State=="invalid"&&state.Rule!=BushingGeometryRules.Current);
}
/// <summary>
/// Returns null for a missing or non-bushing instance, or when nothing blocks. It blocks when the
/// project is read-only, the bushing item is locked, or geometry is locked (an object of the item,
/// or a locked group holding the object mapped to "bushing"). A read-only project with no bushing
/// item still blocks, naming the suite in place of the item.
/// </summary>
public BushingLockBlock? GetBushingLockBlock(Guid instanceId)
{
    var location=PartSets.FirstOrDefault(x=>x.Instance.InstanceId==instanceId);
    if(location is null || location.Instance.TemplateId!="engineering-parts.bushing")return null;
    var instance=location.Instance;
    var readOnly=IsReadOnly||Document.Procedural?.ReadOnlyReason is not null;
    var output=instance.Output("bushing");
    var item=output is null?null:Items.FirstOrDefault(x=>x.Id==output.ItemId);
    var locked=item?.IsLocked==true;
    var indirect=item is not null&&(Document.Objects.Any(x=>x.ItemId==item.Id&&x.IsLocked)||Document.Groups.Any(g=>g.IsLocked&&g.MemberObjectIds.Any(id=>location.ObjectIds.TryGetValue("bushing",out var primary)&&primary==id)));
    if(!readOnly&&!locked&&!indirect)return null;
    var id=item?.Id??Guid.Empty;
    return new BushingLockBlock(instanceId,instance.SuiteName,id,BushingNumber(id),item?.Name??instance.SuiteName,locked,indirect,readOnly);
}
/// <summary>
/// Reads back the block that LockBlocked stores; a null error or an exception without that entry
/// gives false.
/// </summary>
public static bool TryGetBushingLockBlock(Exception? error,out BushingLockBlock? block)=>(block=error?.Data["Brinelor.Bushing.LockBlock"] as BushingLockBlock)is not null;
/// <summary>
/// Clears only the item lock, not locked objects or groups. Throws when the instance or item is
/// gone or the item is not a member, and returns false if the item was already unlocked.
/// </summary>
public bool UnlockBushingMember(Guid instanceId,Guid itemId)
{
    var location=PartSets.FirstOrDefault(x=>x.Instance.InstanceId==instanceId && x.Instance.TemplateId=="engineering-parts.bushing")
        ?? throw new InvalidOperationException("轴套实例已不存在。");
    if(location.Instance.Outputs.All(o=>o.ItemId!=itemId))throw new ArgumentException("所选物品不是这一件轴套的成员。",nameof(itemId));
    var item = Items.FirstOrDefault(x => x.Id == itemId) ?? throw new InvalidOperationException("成员物品已不存在。");
    if (!item.IsLocked)return false;
    SetItemLocked(itemId,false);
    return true;
}
/// <summary>
/// Snapshots the load generation, project id, input revision and member map, for
/// EnsureBushingTicket to compare at commit.
/// </summary>
public BushingTicket BushingTicketFor(Guid instanceId,long inputRevision)=>new(ProjectLoadGeneration,Document.ProjectId,instanceId,inputRevision,BushingMemberMap(instanceId));
/// <summary>
/// Makes the same comparisons as EnsureBushingTicket, but answers false instead of throwing.
/// </summary>
public bool IsBushingTicketCurrent(BushingTicket ticket,long inputRevision)
{
    ArgumentNullException.ThrowIfNull(ticket);
    return ticket.ProjectGeneration==ProjectLoadGeneration&&ticket.ProjectId==Document.ProjectId&&ticket.InputRevision==inputRevision&&ticket.MemberMap==BushingMemberMap(ticket.InstanceId);
}
public async Task<BushingCandidate> PrepareBushingAsync(BushingUpdate update,CancellationToken token=default)
{
    // The same job as PreviewBushingAsync (CadDesignSession.BearingHousingBushingPreview.cs), which generates the bushing and
    // prepares its candidate document; it never returns null.
    return (await PreviewBushingAsync(update,token).ConfigureAwait(true))!;
}
/// <summary>
/// Follows the same order as CommitBearingHousing: write access, ticket, no change (returns false),
/// lock block for an existing instance, migration, then CommitPartSet. It defaults to a fresh edit
/// id and an always-true eligibility check.
/// </summary>
public bool CommitBushing(BushingCandidate candidate,long inputRevision,Func<bool>? stillEligible=null,Guid? editIdentity=null)
{
    ArgumentNullException.ThrowIfNull(candidate);EnsureWritable();EnsureBushingTicket(candidate.Ticket,inputRevision);
    if(candidate.NoChange)return false;
    if(candidate.Previous is not null&&GetBushingLockBlock(candidate.Instance.InstanceId) is {} block)throw LockBlocked(block);
    if(candidate.AwaitingMigration)throw new PartSetBlockedException(BushingIdentityBlockCode,$"「{candidate.Previous!.SuiteName}」生成身份不正常（{BushingParameterResolver.IdentityWhy(BushingGenerator.Identity(candidate.Previous))}）：本次结果只作隔离结果显示，确认迁移后才提交（不静默迁移）");
    CommitPartSet(candidate.Instance,candidate.Document!,editIdentity??Guid.NewGuid(),stillEligible??(()=>true));
    return true;
}
/// <summary>
/// True only while the candidate document is recorded against the Document object now live; a
/// no-change candidate is never current.
/// </summary>
public bool IsBushingCandidateCurrent(BushingCandidate candidate)
{
    ArgumentNullException.ThrowIfNull(candidate);
    return candidate.Document is CadDocument uncommitted&&
        _templateCandidateSources.TryGetValue(uncommitted,out var source)&&ReferenceEquals(source,Document);
}
/// <summary>
/// Commits immediately. A no-change candidate is returned unwritten, and a block or a stale ticket
/// throws.
/// </summary>
public async Task<BushingCandidate> UpdateBushingAsync(BushingUpdate update,CancellationToken token=default)
{ var candidate=await PrepareBushingAsync(update,token).ConfigureAwait(true);CommitBushing(candidate,update.InputRevision);return candidate; }
/// <summary>
/// Versions are planned against versionBase only when migration is not confirmed and versionBase is
/// a bushing of the same instance with a "bushing" output. In every other case the formal instance
/// is the basis.
/// </summary>
internal static CadPartSetTemplateInstance BushingVersionBasis(CadPartSetTemplateInstance formal,bool migrationConfirmed,CadPartSetTemplateInstance? versionBase)
{
    if(versionBase is null||migrationConfirmed||versionBase.InstanceId!=formal.InstanceId||versionBase.TemplateId!="engineering-parts.bushing"||versionBase.Output("bushing") is null)return formal;
    return versionBase;
}
/// <summary>
/// First 8 of the item id's 32 hex digits.
/// </summary>
static string BushingNumber(Guid itemId)=>itemId.ToString("N")[..8];
/// <summary>
/// Builds role:itemid pairs in ordinal role order, then "|v" and ResultVersion, e.g.
/// "bushing:&lt;32 hex&gt;|v2". An instance not in PartSets gives an empty string.
/// </summary>
string BushingMemberMap(Guid instanceId)
{
    var instance=PartSets.FirstOrDefault(x=>x.Instance.InstanceId==instanceId)?.Instance;
    return instance is null?"":string.Join(",",instance.Outputs.OrderBy(o=>o.Role,StringComparer.Ordinal).Select(o=>o.Role+":"+o.ItemId.ToString("N")))+"|v"+instance.ResultVersion.ToString(CultureInfo.InvariantCulture);
}
/// <summary>
/// Checks the project, then the input revision, then the member map; the first mismatch throws a
/// stale-result exception before anything is written.
/// </summary>
void EnsureBushingTicket(BushingTicket ticket,long inputRevision)
{
    if(ticket.ProjectGeneration!=ProjectLoadGeneration||ticket.ProjectId!=Document.ProjectId)throw new BushingStaleResultException("工程已经替换或重新打开，本次轴套结果已作废，未写入。");
    if(ticket.InputRevision!=inputRevision)throw new BushingStaleResultException("生成期间输入已经改变，本次轴套结果已作废，未写入。");
    if(ticket.MemberMap!=BushingMemberMap(ticket.InstanceId))throw new BushingStaleResultException("生成期间实例的成员或版本已经改变（撤销、删除或另一事务），本次轴套结果已作废，未写入。");
}
/// <summary>
/// Stores the block under the key TryGetBushingLockBlock reads.
/// </summary>
static PartSetBlockedException LockBlocked(BushingLockBlock block)=>new("B-LOCKED-MEMBER",block.Message){Data={["Brinelor.Bushing.LockBlock"]=block}};
/// <summary>
/// Builds a no-change candidate: a null document, the formal instance as both new and previous,
/// versions and revisions unchanged (revision 1 when there is no bushing output), and the bushing
/// item id or an empty Guid.
/// </summary>
static BushingCandidate Unchanged(BushingTicket ticket,CadPartSetTemplateInstance formal)=>new(ticket,formal,formal,null,new(formal.ResultVersion,formal.ResultVersion,formal.Output("bushing")?.Revision??1,formal.Output("bushing")?.Revision??1,false),formal.Output("bushing")?.ItemId??Guid.Empty);
/// <summary>
/// A new instance (no formal one) is planned from version 0 and revision 0 with both change flags
/// set. Otherwise the plan gets the basis's version, its old revision (1 if absent), whether any
/// parameter changed, and whether the geometry did.
/// </summary>
static BushingVersionPlan BushingPlan(CadPartSetTemplateInstance? formal,CadPartSetTemplateInstance generated,bool migrationConfirmed,CadPartSetTemplateInstance? versionBase)
{
    if(formal is null)return BushingParameterResolver.VersionPlan(0,0,true,true,false);
    var basis=BushingVersionBasis(formal,migrationConfirmed,versionBase);
    var oldOutput=basis.Output("bushing");var newOutput=generated.Output("bushing");
    // Geometry counts as changed when either output is missing. Otherwise it compares
    // GeometryFingerprint when the old output has one, and MeshFingerprint when it does not.
    var geometry=oldOutput is not null&&newOutput is not null?oldOutput.GeometryFingerprint is { } g?g!=newOutput.GeometryFingerprint:oldOutput.MeshFingerprint!=newOutput.MeshFingerprint:true;
    return BushingParameterResolver.VersionPlan(basis.ResultVersion,oldOutput?.Revision??1,BushingParameterResolver.Changes(basis.Parameters,generated.Parameters).Any,geometry,migrationConfirmed);
}
/// <summary>
/// Rechecks write access and the ticket, then the member set of the instance already in the
/// project, then the identity of the new instance. A member problem is therefore reported first,
/// and generation starts only after all checks pass.
/// </summary>
async Task<CadDocument> PrepareBushingDocumentAsync(CadPartSetTemplateInstance instance,BushingTicket ticket,BushingUpdate update,CancellationToken token)
{
    EnsureWritable();EnsureBushingTicket(ticket,update.InputRevision);
    // The members checked are those of the instance already in the project; a new one has none yet.
    var memberProblem=PartSets.FirstOrDefault(p=>p.Instance.InstanceId==instance.InstanceId)?.Instance is { } formal?BushingMemberProblem(Document,formal):null;
    if(memberProblem is not null)throw new PartSetBlockedException(BushingMemberBlockCode,memberProblem);
    var identityProblem=BushingIdentityProblem(instance);
    if(identityProblem is not null)throw new PartSetBlockedException(BushingIdentityBlockCode,identityProblem);
    // The generated instance goes into a candidate copy of the document as a part-set node;
    // PreviewPartSetAsync records the live Document it came from for IsBushingCandidateCurrent.
    var generated=await PreviewPartSetAsync(instance,update.FollowAutoNames,token).ConfigureAwait(true);
    return generated;
}
/// <summary>
/// Runs the freeze checks without throwing. It returns the block code and message of the first
/// problem (members before identity), or null for other templates and sound bushings.
/// </summary>
static (string Code,string Problem)? BushingFreezeProblem(CadDocument document,CadPartSetTemplateInstance instance)
{
    if(instance.TemplateId!="engineering-parts.bushing")return null;
    var memberProblem=BushingMemberProblem(document,instance);
    if(memberProblem is not null)return (BushingMemberBlockCode,memberProblem);
    var identityProblem=BushingIdentityProblem(instance);
    if(identityProblem is not null)return (BushingIdentityBlockCode,identityProblem);
    return null;
}
/// <summary>
/// Only member problems block saving, not identity problems. Every part set is checked because
/// other templates give null, and the first problem throws.
/// </summary>
void EnsureBushingSavable()
{
    foreach(var location in PartSets)
    {
        var problem=BushingMemberProblem(Document,location.Instance);
        if(problem is not null)throw new PartSetBlockedException(BushingMemberBlockCode,problem);
    }
}
/// <summary>
/// The source's members must be sound, and the copy must have exactly one output, "bushing". The
/// copy is then regenerated under its own id and parameters, keeping that output's item id and
/// name.
/// </summary>
CadPartSetTemplateInstance RegenerateBushingCopy(CadPartSetTemplateInstance source,CadPartSetTemplateInstance copy)
{
    var problem=BushingMemberProblem(Document,source);
    if(problem is not null)throw new PartSetBlockedException(BushingMemberBlockCode,problem);
    if(copy.Outputs.Count != 1 || copy.Output("bushing") is not {} output)throw new InvalidDataException("「"+copy.SuiteName+"」成员不完整，不能复制");
    var generated=BushingGenerator.Generate(new(copy.InstanceId,copy.Parameters,output.ItemId,output.Name,copy.Origin,copy.SuiteName,1));
    // The copy starts its own history: result version 1, and each output at revision 1 under the
    // copied name.
    return generated with{ResultVersion=1,Outputs=new List<CadPartSetTemplateOutput>(generated.Outputs.Select(o=>o with{Name=output.Name,Revision=1}))};
}
}
