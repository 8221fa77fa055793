/*
 * Builds every member of a device stand as a mesh and returns them as one part set, or throws on
 * the first problem with no partial result. Generate resolves and checks the parameters, then
 * handles each member role in turn. For each role it builds a local solid with BuildLocal, moves
 * it into assembly space and passes it through Gate's mesh checks. It then records print-pose
 * overhangs, bounds and a revision. After the loop it adds envelope and slot-clearance measures,
 * filters the notes and packs everything into a validated instance.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Exporting;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using System.Security.Cryptography;
namespace TorviNia.Geometry.Templates.DeviceStand;
/// <summary>设备支架的确定性生成器。任一步失败原子性失败，不写半成品。</summary>
public sealed class DeviceStandGenerator
{
    /// <summary>
    /// Boolean kernel that BuildLocal uses for union and subtraction; it is set only by the
    /// constructor.
    /// </summary>
    DeskPlateBooleanKernel kxm;
    /// <summary>
    /// Allowed difference for each of the six bound faces in Gate. For example, an actual X1 of
    /// 10.004 against an expected 10.000 passes, but 10.006 fails.
    /// </summary>
    public const double EnvelopeAgreement = 0.005;
    public DeviceStandGenerator(DeskPlateBooleanKernel kernel) { kxm = kernel; }
    /// <summary>一次生成整套部件；任一步失败原子性失败，调用方整套保留上次有效结果。</summary>
    public CadPartSetTemplateInstance Generate ( DeviceStandGenerationRequest request , CancellationToken token = default )
    {
        ArgumentNullException.ThrowIfNull(request);
        var p = request.Parameters;
        var resolution = DeviceStandParameterResolver.Resolve ( p );
        // Only the first issue is reported. Its correction is looked up by the issue's parameter
        // id and is null when there is none.
        if ( !resolution.IsValid ) { var i = resolution.Issues[0]; throw new DeviceStandGenerationException ( i.ParameterId , i.Code , i.Message , resolution.CorrectionActions.GetValueOrDefault ( i.ParameterId ) ); }
        token.ThrowIfCancellationRequested();
        var model = DeviceStandParameterResolver.Evaluate(p);
        var outputs = new List<CadPartSetTemplateOutput>();
        // The version key is seeded so that every result carries it.
        var measures = new Dictionary<string,double>(StringComparer.Ordinal){["geometry.version"]=2d,};
        foreach(var role in model.Members)
        {
            token.ThrowIfCancellationRequested();
            // Returns the local fingerprint before the transform; Revision compares it with the
            // previous output.
            var (localMesh,local)=BuildLocal(model,role,token);
            var transform=DeviceStandGeometry.LocalToAssembly(model,role);
            var assembly=DeskPlateGeometryKit.Transform(localMesh,transform);
            // Gate compares the assembly-space mesh with model.MemberEnvelopes[role], so it must
            // run after the transform.
            Gate(model,role,assembly,token);
            var candidate=DeviceStandPrintPose.Choose(model,role,assembly);
            // Records the overhang area of every candidate pose, not only the chosen one, under
            // keys of the form role.overhang.poseId.
            foreach(var pose in DeviceStandPrintPose.Candidates(model,role,assembly)){measures[role+".overhang."+pose.Id]=pose.Area;}
            var e=DeviceStandMeasures.Bounds(assembly);
            // The x, y and z sizes are measured in the chosen print frame, while minX to maxZ
            // below come from the assembly-space bounds.
            var (mn,mx)=DeskPlateGeometryKit.Bounds(DeskPlateGeometryKit.Transform(assembly,candidate.Frame));
            measures[role+".x"]=mx.X-mn.X;measures[role+".y"]=mx.Y-mn.Y;measures[role+".z"]=mx.Z-mn.Z;
            measures[role+".minX"]=e.X0;measures[role+".maxX"]=e.X1;measures[role+".minY"]=e.Y0;measures[role+".maxY"]=e.Y1;measures[role+".minZ"]=e.Z0;measures[role+".maxZ"]=e.Z1;
            // Each role needs its own item id; Guid.Empty counts as missing. This throws a plain
            // InvalidOperationException, not a DeviceStandGenerationException.
            if(!request.ItemIds.TryGetValue(role,out var itemId)||itemId==Guid.Empty){throw new InvalidOperationException("缺少成员物品身份。");}
            // Uses the suite name when no member name is given.
            var name=request.MemberNames.TryGetValue(role,out var text)?text:request.SuiteName;
            var mesh=CadTemplateInstance.Hash(assembly);
            outputs.Add(new(role,itemId,name,assembly,candidate.Frame,mesh){PrintPose=candidate.Id,GeometryFingerprint=local,Revision=Revision(request.Previous?.Output(role),local,mesh)});
        }
        measures["env.x"]=model.Envelope.Width;measures["env.y"]=model.Envelope.Depth;measures["env.z"]=model.Envelope.Height;
        measures["g"]=model.G;measures["lift"]=model.Lift;measures["deviceBottom"]=model.DeviceBottom;
        // The head is the first output whose role has a part tagged "lip".
        var head=outputs.FirstOrDefault(o=>model.MemberParts(o.Role).Any(p=>p.Tag is "lip"));
        if(head is not null&&model.LipContacts.Count>0&&model.BackContacts.Count>0)
        {
            // The midpoint of the first lip contact's X span is the position passed to
            // SlotClearance. g.measured is added only when a value comes back.
            var y=(model.LipContacts[0].X0+model.LipContacts[0].X1)/2;
            if(DeviceStandMeasures.SlotClearance(model,head.Mesh,y) is{} measured) measures["g.measured"]=measured;
        }
        // Drops the four listed note codes, removes duplicate messages by ordinal comparison and
        // keeps at most eight.
        var notes=(IReadOnlyList<string>)model.Notes.Where(n=>n.Code is not "N-STAND-DEF90"and not "N-STAND-DORMANT-FIELD"and not "N-STAND-DORMANT-SCREEN-WIDTH"and not "N-STAND-DORMANT-SCREEN-HEIGHT").Select(n=>n.Message).Distinct(StringComparer.Ordinal).Take(8).ToList();
        var dictionary=p.ToDictionary(pair=>pair.Key,pair=>pair.Value,StringComparer.Ordinal);
        IReadOnlyDictionary<string,TemplateTextOutline> outlines=new Dictionary<string,TemplateTextOutline>(StringComparer.Ordinal);
        var vectors=new Dictionary<string,TemplateVectorRegion>(StringComparer.Ordinal);var qrs=new Dictionary<string,TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        IReadOnlyList<CadPartSetTemplateOutput> members=outputs;
        // The input fingerprint covers the parameters, the empty outline, vector and QR maps, each
        // role with its item id, and the origin.
        var result=new CadPartSetTemplateInstance(request.InstanceId,"stands-holders.device-stand",1,1,1,dictionary,outlines,vectors,qrs,members,request.Origin,measures,notes,request.SuiteName,CadPartSetTemplateInstance.ComputeInputFingerprint("stands-holders.device-stand",dictionary,outlines,vectors,qrs,members.Select(x=>(x.Role,x.ItemId)),request.Origin,1)){ResultVersion=request.ResultVersion};
        result.Validate();return result;
    }
    static void Gate(DeviceStandModel model,string role,CadMeshData mesh,CancellationToken token)
    {
        // Read-only analysis; the strict validator's InvalidDataException only clears strict, so
        // the failure is reported below.
        var report=TorviNia.Core.Exporting.StlMeshAdvancedRepair.AnalyzeReadOnly(mesh,null,token);
        var strict=true;
        try{TorviNia.Core.Exporting.StlMeshValidator.Validate(mesh);}catch(InvalidDataException){strict=false;}
        // The field blamed for a gate failure depends on whether the structure is S02.
        var head=model.Structure=="S02"?"cc":"Ws";
        // Split meshes are checked first so that they get their own code and component count.
        if(report.ConnectedComponentCount>1)throw new DeviceStandGenerationException(head,"B-STAND-CONNECT",DeviceStandTemplateDefinition.RoleName(role)+"的网格分成 "+report.ConnectedComponentCount+" 块不相连的实体，本次未更新，保持上次有效结果；请调整通道、脚垫槽或支架尺寸后重试。");
        if(!strict||!report.IsWatertight||report.SignedVolume<=0) throw new DeviceStandGenerationException(head,FailCode(role),Fail(role));
        var assembly=DeviceStandMeasures.Bounds(mesh);var expected=model.MemberEnvelopes[role];
        var ok=!(Math.Abs(assembly.X0-expected.X0)>EnvelopeAgreement||Math.Abs(assembly.X1-expected.X1)>EnvelopeAgreement
            ||Math.Abs(assembly.Y0-expected.Y0)>EnvelopeAgreement||Math.Abs(assembly.Y1-expected.Y1)>EnvelopeAgreement
            ||Math.Abs(assembly.Z0-expected.Z0)>EnvelopeAgreement||Math.Abs(assembly.Z1-expected.Z1)>EnvelopeAgreement);
        if(!ok)throw new DeviceStandGenerationException(head,"B-STAND-ENVELOPE",DeviceStandTemplateDefinition.RoleName(role)+"实际网格外形与解析包络不一致，本次未更新，保持上次有效结果；请调整尺寸后重试。");
    }
    /// <summary>
    /// Returns 1 with no previous output. Otherwise it compares the stored geometry fingerprint, or
    /// the mesh hash when none is stored. If equal, the previous revision is kept (default 1); if
    /// changed, it is bumped, so revision 3 becomes 4.
    /// </summary>
    static int Revision(CadPartSetTemplateOutput? previous,string local,string mesh)=>previous is null?1:(previous.GeometryFingerprint is {} fingerprint?fingerprint==local:previous.MeshFingerprint==mesh)?previous.Revision.GetValueOrDefault(1):previous.Revision.GetValueOrDefault(1)+1;
    /// <summary>
    /// Plate and base have their own codes; any other role counts as body.
    /// </summary>
    static string FailCode(string role)=>role=="plate"?"B-STAND-PLATE-FAIL":role=="base"?"B-STAND-BASE-FAIL":"B-STAND-BODY-FAIL";
    static string Fail(string role)=>DeviceStandTemplateDefinition.RoleName(role)+"融合结果未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸、通道或脚垫槽后重试。";
public (CadMeshData Mesh,string Fingerprint) BuildLocal(DeviceStandModel model,string role,CancellationToken token=default)
{
// Item1 holds the solids to union and Item2 the solids to subtract.
ArgumentNullException.ThrowIfNull(model);var members=DeviceStandGeometry.MemberSolids(model,role);var parts=members.Item1;var negative=members.Item2;
if(!parts.Any())throw new DeviceStandGenerationException(role=="base"?"Ws":"Ls",FailCode(role),Fail(role));
CadMeshData local;
// Kernel InvalidDataException or InvalidOperationException becomes the role's fail code.
// Cancellation and other exceptions propagate unchanged.
try
{
// A single part is used as is, without a union call.
local=parts.Count==1?parts[0]:kxm.Union(parts,token);
if(negative.Count>0)local=kxm.Subtract(local,negative,token);
}
catch(Exception exception) when(exception is InvalidDataException or InvalidOperationException && exception is not DeviceStandGenerationException){throw new DeviceStandGenerationException(role=="base"?"Ws":"Ls",FailCode(role),Fail(role));}
return(local,CadTemplateInstance.Hash(local));
}
}
/// <summary>
/// Corrections is never null; it defaults to an empty list.
/// </summary>
public sealed class DeviceStandGenerationException(string field,string code,string message,string? correction=null,IReadOnlyList<string>? corrections=null):InvalidOperationException(message){public string Field{get;}=field;public string Code{get;}=code;public string? Correction{get;}=correction;public IReadOnlyList<string>Corrections{get;}=corrections??[];}
