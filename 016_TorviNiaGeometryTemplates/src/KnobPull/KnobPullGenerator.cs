/*
 * Builds a one-body CAD part-set instance for a furniture knob or pull from a resolved parameter
 * model. Generate takes the supplied model or evaluates one. It builds the body through the
 * boolean kernel, gates the mesh, and measures how much reference nut and screw hardware the body
 * overlaps. It then collects metrics, picks a print pose, places the mesh and composes the
 * template frame. The result is wrapped in a validated instance whose revision depends on the
 * previous output. Every rejection is a KnobPullGenerationException carrying a parameter field, a
 * code and a fixed message.
 */
using System.Globalization;
using System.Numerics;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace TorviNia.Geometry.Templates.KnobPull;

public sealed class KnobPullGenerator
{
  /// <summary>
  /// BuildBody, BuildSection and ReferenceVolumes share this kernel; the static Gate does not use
  /// it.
  /// </summary>
  private DeskPlateBooleanKernel booleanKernel;
  /// <summary>
  /// EnvelopeAgreement is the per-face bound tolerance used in Gate, so a face at 10.004 against an
  /// envelope of 10.000 passes and 10.006 fails. ReferenceVolumeTolerance caps the hardware overlap
  /// volumes.
  /// </summary>
  public const double EnvelopeAgreement = 0.005, ReferenceVolumeTolerance = .001;
  public KnobPullGenerator(DeskPlateBooleanKernel kernel) { booleanKernel = kernel; }
  public CadPartSetTemplateInstance Generate(KnobPullGenerationRequest request, CancellationToken token = default)
  {
    ArgumentNullException.ThrowIfNull(request);
    const string Templateid="home-hardware.furniture-knob-pull";
    var values = request.Parameters;
    // A model passed in the request wins over evaluation, and only the first issue of an invalid
    // model is reported.
    var model = request.Model ?? KnobPullParameterResolver.EvaluateCached(values, token);
    if (!model.IsValid) { var i=model.Issues[0]; throw new KnobPullGenerationException(i.ParameterId, i.Code, i.Message); }
    token.ThrowIfCancellationRequested();
    // Gate runs before ReferenceVolumes, so overlap is measured only on a single, closed,
    // positively oriented body within the envelope.
    var body=BuildBody(model, token); Gate(model, body, token);
    var volumes=ReferenceVolumes(model, body, token);
    if (volumes.Nut>ReferenceVolumeTolerance || volumes.Screw>ReferenceVolumeTolerance) throw new KnobPullGenerationException(Field(model), "B-KNP-OUTLINE", Outline());
    // This fingerprint is taken on the unplaced body, so moving the placement leaves it unchanged.
    // Revision compares it first.
    string local = KnobPullGeometry.LocalFingerprint(body);
    var pose=KnobPullPrintPose.Choose(model, body);
    var metrics=new Dictionary<string,double>(StringComparer.Ordinal){["geometry.version"]=1};
    // One overhang metric is stored per pose candidate, keyed by the candidate id.
    foreach (var candidate in KnobPullPrintPose.Candidates(model, body)) metrics["body.overhang."+candidate.Id]=candidate.Area;
    var placement=model.Placement; var transformed=DeskPlateGeometryKit.Transform(body,placement);
    var templatePose=TemplateFrame(model, pose.Frame);
    // Bounds are taken after both the placement and the template pose, so body.x/y/z describe the
    // part in the template frame.
    var placedBounds=DeskPlateGeometryKit.Bounds(DeskPlateGeometryKit.Transform(transformed,templatePose));
    metrics["body.x"]=placedBounds.Item2.X-placedBounds.Item1.X; metrics["body.y"]=placedBounds.Item2.Y-placedBounds.Item1.Y; metrics["body.z"]=placedBounds.Item2.Z-placedBounds.Item1.Z;
    var envelope=model.EnvelopeSize; metrics["env.x"]=envelope[0]; metrics["env.y"]=envelope[1]; metrics["env.z"]=envelope[2];
    metrics["place.x"]=placement.Origin.X; metrics["place.y"]=placement.Origin.Y; metrics["place.z"]=placement.Origin.Z;
    metrics["pocket.wp"]=model.Pocket.Wp; metrics["pocket.hp"]=model.Pocket.Hp; metrics["pocket.we"]=model.Pocket.We; metrics["pocket.s"]=model.Pocket.S; metrics["pocket.dc"]=model.Pocket.Dc; metrics["pocket.b"]=model.Pocket.B;
    metrics["ref.nut.volume"]=volumes.Nut; metrics["ref.screw.volume"]=volumes.Screw;
    if (model.Chain.Known) { metrics["chain.ytip"]=model.Chain.YTip; metrics["chain.clearance"]=model.Chain.Clearance; }
    if (model.Knob) { metrics["knob.hb"]=model.Hb; metrics["knob.th"]=model.Th; metrics["knob.dn"]=model.Dn; } else { metrics["pull.p"]=model.P; metrics["pull.length"]=model.Length; metrics["pull.yu"]=model.Yu; }
    // This check runs only after all geometry work has succeeded.
    if (request.ItemId == Guid.Empty) throw new InvalidOperationException("缺少物品身份。");
    // Unlike the local fingerprint, this hash is of the placed mesh and changes with placement.
    string mesh=CadTemplateInstance.Hash(transformed);
    var previous=request.Previous?.Output("body");
    var output=new CadPartSetTemplateOutput("body", request.ItemId, request.Name, transformed, templatePose, mesh)
    { PrintPose=pose.Id, GeometryFingerprint=local, Revision=Revision(previous,local,mesh) };
    // Notes drop two codes, messages longer than 400 characters and duplicates, then keep at most
    // the first 8.
    var notes=model.Notes.Where(n=>n.Code is not("N-KNP-DEF90" or "N-KNP-DORMANT-FIELD")).Select(n=>n.Message).Where(n=>n.Length<=400).Distinct(StringComparer.Ordinal).Take(8).ToList();
    var parameters=values.ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal);
    var outlines=new Dictionary<string,TemplateTextOutline>(StringComparer.Ordinal); var regions=new Dictionary<string,TemplateVectorRegion>(StringComparer.Ordinal); var qr=new Dictionary<string,TemplateQrCodeSnapshot>(StringComparer.Ordinal);
    // Outline, region and QR maps stay empty, and the input fingerprint is computed from the same
    // values passed to the instance.
    var result=new CadPartSetTemplateInstance(request.InstanceId,Templateid,1,1,1,parameters,outlines,regions,qr,[output],request.Origin,metrics,notes,request.SuiteName,CadPartSetTemplateInstance.ComputeInputFingerprint(Templateid,parameters,outlines,regions,qr,[("body",request.ItemId)],request.Origin,1)){ResultVersion=request.ResultVersion};
    result.Validate(); return result;
  }
  public CadMeshData BuildBody(KnobPullModel model, CancellationToken token = default)
  {
    ArgumentNullException.ThrowIfNull(model);
    // A model without geometry fails with the mesh code before any solids are built.
    if (!model.HasGeometry) throw new KnobPullGenerationException(Field(model), "B-KNP-MESH", Fail());
    IReadOnlyList<CadMeshData> members; IReadOnlyList<CadMeshData> cuts;
    // Invalid member outlines map to the outline code, not the boolean code.
    try { (members,cuts)=KnobPullGeometry.MemberSolids(model); } catch (InvalidDataException) { throw new KnobPullGenerationException(Field(model), "B-KNP-OUTLINE", Outline()); }
    // A single member skips the union and an empty cut list skips subtraction. The filter excludes
    // KnobPullGenerationException, an InvalidOperationException, so an already mapped error passes
    // through unchanged.
    try { var solid=members.Count==1?members[0]:booleanKernel.Union(members,token); token.ThrowIfCancellationRequested(); return cuts.Count>0?booleanKernel.Subtract(solid,cuts,token):solid; }
    catch (Exception ex) when (ex is (InvalidDataException or InvalidOperationException) and not KnobPullGenerationException) { throw new KnobPullGenerationException(Field(model), "B-KNP-BOOLEAN", Fail()); }
  }
  /// <summary>
  /// Yields a placed body only for models that are invalid yet drawable, have geometry and carry a
  /// status; build failures give null instead of throwing.
  /// </summary>
  public CadMeshData? BuildDiagnostic(KnobPullModel model, CancellationToken token = default)
  { ArgumentNullException.ThrowIfNull(model); if (model.IsValid || !model.Drawable || !model.HasGeometry || model.Status is null) return null;
    try { return DeskPlateGeometryKit.Transform(BuildBody(model, token), model.Placement); } catch (KnobPullGenerationException) { return null; } }
  /// <summary>
  /// Undoes the placement to bring a template-space mesh back to use space.
  /// </summary>
  public static CadMeshData ToUse(KnobPullModel model, CadMeshData templateMesh) { ArgumentNullException.ThrowIfNull(model); ArgumentNullException.ThrowIfNull(templateMesh); return DeskPlateGeometryKit.Transform(templateMesh, model.Placement.Inverse()); }
  /// <summary>
  /// Only the rotation of the inverse placement is composed, because the origin is zeroed, so no
  /// placement translation enters the frame.
  /// </summary>
  public static CadRigidPose TemplateFrame(KnobPullModel model, CadRigidPose useFrame)
  { ArgumentNullException.ThrowIfNull(model); ArgumentNullException.ThrowIfNull(useFrame); return useFrame.Compose(model.Placement.Inverse() with { Origin=CadVector3.Zero }); }
  public CadMeshData BuildSection(KnobPullModel model, KnobPullSectionPlane plane, CadMeshData mesh, CadVector3 offset = default, CancellationToken token = default)
  { ArgumentNullException.ThrowIfNull(model); ArgumentNullException.ThrowIfNull(plane); ArgumentNullException.ThrowIfNull(mesh);
    // The plane's normal and its point Normal*D are mapped through the placement, then shifted by
    // offset. d = n·o is the plane's distance along n.
    var p=model.Placement; var n=p.Direction(plane.Normal); var point=p.Point(new CadVector3(plane.Normal.X*plane.D,plane.Normal.Y*plane.D,plane.Normal.Z*plane.D)); var o=new CadVector3(point.X-offset.X,point.Y-offset.Y,point.Z-offset.Z); double d=n.X*o.X+n.Y*o.Y+n.Z*o.Z;
    CadMeshData keep;
    // For a near-vertical normal (|n.Z|>0.9) a box reaching 2000 above or below o.Z is used.
    // Otherwise the normal is projected to XY and a prism is built reaching 2000 along it from the
    // plane line. For n=(1,0,0) and o.X=5, d=5 and the prism covers x 5..2005. Either solid is
    // subtracted, leaving the side opposite the normal.
    if (Math.Abs(n.Z)>.9) keep=n.Z>0 ? KnobPullGeometry.Box(-2000,2000,-2000,2000,o.Z,o.Z+2000) : KnobPullGeometry.Box(-2000,2000,-2000,2000,o.Z-2000,o.Z);
    else { double l=Math.Sqrt(n.X*n.X+n.Y*n.Y),nx=n.X/l,ny=n.Y/l,tx=-ny,ty=nx; var op=new CadVector2(nx*d/l,ny*d/l); CadVector2 At(double u,double t)=>new(op.X+nx*u+tx*t,op.Y+ny*u+ty*t); keep=KnobPullGeometry.Prism([At(0,-2000),At(2000,-2000),At(2000,2000),At(0,2000)],'z',-2000,2000); }
    try { return booleanKernel.Subtract(mesh,[keep],token); } catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException) { throw new KnobPullGenerationException(Field(model), "B-KNP-BOOLEAN", Fail()); } }
  /// <summary>
  /// Without a nut the result is (0,0). Each hole's overlap is the solid's volume minus the volume
  /// left after subtracting the body, clamped at 0. For example, 100 minus 99.9995 adds 0.0005, and
  /// screw solids are optional.
  /// </summary>
  public (double Nut,double Screw) ReferenceVolumes(KnobPullModel model, CadMeshData mesh, CancellationToken token = default)
  { ArgumentNullException.ThrowIfNull(model); ArgumentNullException.ThrowIfNull(mesh); if (model.Nut is null) return (0,0); double nut=0,screw=0; try{foreach(var hole in model.Positions){var ns=KnobPullGeometry.NutSolid(model,hole);nut+=Math.Max(0,KnobPullGeometry.Volume(ns)-KnobPullGeometry.Volume(booleanKernel.Subtract(ns,[mesh],token)));var ss=KnobPullGeometry.ScrewSolid(model,hole);if(ss is not null)screw+=Math.Max(0,KnobPullGeometry.Volume(ss)-KnobPullGeometry.Volume(booleanKernel.Subtract(ss,[mesh],token)));}}catch(Exception ex) when(ex is InvalidDataException or InvalidOperationException){throw new KnobPullGenerationException(Field(model),"B-KNP-BOOLEAN",Fail());} return (nut,screw);}
  private static void Gate(KnobPullModel model, CadMeshData mesh, CancellationToken token)
  {
    // Validator failure becomes a flag, so it and the repair report share one mesh error.
    var report=StlMeshAdvancedRepair.AnalyzeReadOnly(mesh,null,token); bool valid=true; try{StlMeshValidator.Validate(mesh);}catch(InvalidDataException){valid=false;}
    if (report.ConnectedComponentCount>1 || !valid || !report.IsWatertight || report.SignedVolume<=0) throw new KnobPullGenerationException(Field(model), "B-KNP-MESH", Fail());
    var bounds=DeskPlateGeometryKit.Bounds(mesh); var e=model.Envelope;
    // All six bound faces must each lie within EnvelopeAgreement of the analytic envelope.
    if (Math.Abs(bounds.Item1.X-e.X0)>EnvelopeAgreement || Math.Abs(bounds.Item2.X-e.X1)>EnvelopeAgreement || Math.Abs(bounds.Item1.Y-e.Y0)>EnvelopeAgreement || Math.Abs(bounds.Item2.Y-e.Y1)>EnvelopeAgreement || Math.Abs(bounds.Item1.Z-e.Z0)>EnvelopeAgreement || Math.Abs(bounds.Item2.Z-e.Z1)>EnvelopeAgreement) throw new KnobPullGenerationException(Field(model), "B-KNP-OUTLINE", Outline());
    // Any void violation at a hole position rejects the body.
    foreach(var hole in model.Positions) if(KnobPullMeasures.VoidViolation(model,mesh,hole)is not null) throw new KnobPullGenerationException(Field(model), "B-KNP-OUTLINE", Outline());
  }
  /// <summary>
  /// With no previous output the revision is 1. Otherwise the local fingerprint is compared if the
  /// previous output has one, else the mesh hash. A change bumps the revision, with a missing
  /// revision read as 1, so 3 becomes 4 and null becomes 2.
  /// </summary>
  private static int Revision(CadPartSetTemplateOutput? previous, string local, string mesh) { if(previous is null)return 1; string? oldLocal=previous.GeometryFingerprint; bool changed=oldLocal is null ? previous.MeshFingerprint!=mesh : oldLocal!=local; return changed?(previous.Revision??1)+1:(previous.Revision??1); }
  /// <summary>
  /// Errors point at k.dn for a knob and at u.fx otherwise.
  /// </summary>
  private static string Field(KnobPullModel model) => model.Knob ? "k.dn" : "u.fx";
  public static string Fail() => "家具旋钮与拉手融合结果未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸后重试。";
  public static string Outline() => "家具旋钮与拉手实际网格外形与解析包络、孔槽空区或参考五金不一致，本次未更新，保持上次有效结果；请调整尺寸后重试。";
  /// <summary>
  /// Formats each value with up to three decimals under the invariant culture and joins them with
  /// ×, so [10, 2.5] gives "10×2.5".
  /// </summary>
  public static string Size(IReadOnlyList<double> size) => string.Join("×",size.Select(v=>v.ToString("0.###",CultureInfo.InvariantCulture)));
}
/// <summary>
/// Deriving from InvalidOperationException is why the catch filters above exclude this type
/// explicitly.
/// </summary>
public sealed class KnobPullGenerationException(string field,string code,string message,string? correction=null):InvalidOperationException(message){public string Field{get;}=field;public string Code{get;}=code;public string? Correction{get;}=correction;}
