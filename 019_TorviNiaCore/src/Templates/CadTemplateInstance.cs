/*
 * Holds a snapshot of a generated nameplate: its parameters, text outline, optional pattern, final
 * mesh, measurements and two SHA-256 fingerprints. Validate runs ValidateCore at most once per
 * instance and records success in a weak table. ToObject validates first, then rebuilds the mesh
 * in a unit box and puts the real center and size into the object transform. Both fingerprints
 * hash the JSON serialization of their inputs, so any change to a hashed value invalidates a
 * stored snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;
namespace TorviNia.Core.Templates;
/// <summary>
/// ConditionalWeakTable matches keys by reference, not by record value equality, so a copy made
/// with a with-expression is validated again. An entry goes away when its instance is collected.
/// </summary>
public sealed record CadTemplateInstance(Guid InstanceId,string TemplateId,int SchemaVersion,int GeneratorVersion,int LayoutPolicyVersion,IReadOnlyDictionary<string,TemplateParameterValue> Parameters,TemplateTextOutline TextOutline,TemplateVectorRegion? Pattern,CadMeshData FinalMesh,TemplateGeometryMeasurements Measurements,string InputFingerprint,string MeshFingerprint){ private static readonly ConditionalWeakTable<CadTemplateInstance,object> ValidatedInstances=new(); public int Version { get; init; } = 1; 
    /// <summary>
    /// ValidateCore limits this to at most four entries keyed res1 to res4, each non-empty and at
    /// most PatternSourceMaxLength characters. A selected res pattern must have its source here.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyDictionary<string,string>? PatternSources { get; init; }
    public const int PatternSourceMaxLength=400000;
    /// <summary>
    /// Indices are checked against the triangle count, TriangleIndices.Length / 3.
    /// AccentEngravedTriangles is then checked against this list.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<int>? AccentTriangles { get; init; }
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<TemplateAccentPlane>? AccentPlanes { get; init; }
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public bool? AccentEngraved { get; init; }
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<int>? AccentEngravedTriangles { get; init; }
    /// <summary>
    /// Keys are sorted ordinally so dictionary enumeration order cannot change the hash. The
    /// pattern contributes only its content hash. The fixed version numbers are part of the hashed
    /// object, so changing one changes every fingerprint.
    /// </summary>
    public static string ComputeInputFingerprint(IReadOnlyDictionary<string,TemplateParameterValue> parameters,TemplateTextOutline text,TemplateVectorRegion? pattern)=>Hash(new{Parameters=parameters.OrderBy(p=>p.Key,StringComparer.Ordinal),Text=text,Pattern=pattern?.ContentSha256,NameplateSchemaVersion=1,NameplateGeneratorVersion=1,NameplateLayoutPolicyVersion=1});
    /// <summary>
    /// The JSON is streamed through the hash into Stream.Null, so it is never buffered.
    /// FlushFinalBlock must run before h.Hash is read. The result is 64 lowercase hex characters.
    /// </summary>
    public static string Hash<T>(T value){using var h=SHA256.Create();using var c=new CryptoStream(Stream.Null,h,CryptoStreamMode.Write);JsonSerializer.Serialize(c,value);c.FlushFinalBlock();return Convert.ToHexString(h.Hash!).ToLowerInvariant();}
    /// <summary>
    /// Only success is cached. A thrown InvalidDataException leaves nothing in the table, so the
    /// next call checks again.
    /// </summary>
    public void Validate(){if(ValidatedInstances.TryGetValue(this,out _))return;ValidateCore();ValidatedInstances.AddOrUpdate(this,ValidatedInstances);}
    /// <summary>
    /// Null and font-identity checks come first so later dereferences are safe. The text and
    /// fontIdentity parameters must equal the outline's text and font key. A pattern id of none
    /// needs no Pattern. Both fingerprints are recomputed and compared. Measurements must be finite
    /// and positive. The clearance value is checked only when a scope is set, and that scope must
    /// be PlanarBoundaryV1.
    /// </summary>
    private void ValidateCore(){if(Parameters is null||TextOutline is null||TextOutline.Font is null||TextOutline.Clusters is null||TextOutline.Clusters.Any(c=>c is null||c.Contours is null)||FinalMesh is null||Measurements is null||TextOutline.Font.ContentSha256 is null||string.IsNullOrWhiteSpace(TextOutline.Font.Family)||TextOutline.Font.Family.Length>256||TextOutline.Font.Face is null||TextOutline.Font.Face.Length>256)throw new InvalidDataException("模板快照缺少必要数据或字体身份超限。");if(Version!=1||InstanceId==Guid.Empty||TemplateId!=NameplateTemplateDefinition.Definition.Id||SchemaVersion!=1||GeneratorVersion!=1||LayoutPolicyVersion!=1)throw new InvalidDataException("不支持的模板实例版本。");if(!NameplateParameterResolver.Resolve(Parameters).IsValid)throw new InvalidDataException("模板参数无效。");if(TextOutline.Version!=1||TextOutline.Clusters.Length is < 1 or >128||TextOutline.Font.ContentSha256.Length!=64||!TextOutline.Font.ContentSha256.All(Uri.IsHexDigit)||TextOutline.Font.CollectionIndex is < 0 or>1024||Parameters["text"] is not TemplateTextValue{Value:var text}||text!=TextOutline.Text||Parameters["fontIdentity"] is not TemplateTextValue{Value:var fontIdentity}||fontIdentity!=TextOutline.Font.Key)throw new InvalidDataException("字体轮廓与模板参数不一致。");ValidateContours(TextOutline.Clusters.SelectMany(c=>c.Contours).ToArray(),100000d);if(Pattern is not null)Pattern.Validate();if(Parameters["pattern"] is TemplateEnumValue{Value:var patternId}&&patternId!="none"&&(Pattern is null||Pattern.AssetId!=patternId))throw new InvalidDataException("图案资源缺失或身份不一致。");FinalMesh.Validate();if(FinalMesh.Vertices.Length>500000||FinalMesh.TriangleIndices.Length>1500000||InputFingerprint!=ComputeInputFingerprint(Parameters,TextOutline,Pattern)||MeshFingerprint!=Hash(FinalMesh))throw new InvalidDataException("模板快照超限或与源参数不一致。");if(new[]{Measurements.Width,Measurements.Height,Measurements.Thickness,Measurements.TextHeight}.Any(v=>!double.IsFinite(v)||v<=0))throw new InvalidDataException("模板测量快照无效。");if(PatternSources is not null&&(PatternSources.Count>4||PatternSources.Any(p=>p.Key is not("res1"or"res2"or"res3"or"res4")||string.IsNullOrEmpty(p.Value)||p.Value.Length>PatternSourceMaxLength)||Pattern?.AssetId is "res1" or "res2" or "res3" or "res4"&&!PatternSources.ContainsKey(Pattern.AssetId)))throw new InvalidDataException("导入图案源的槽位、长度无效或缺少所选图案的源。");TemplateAccentTriangles.Validate(AccentTriangles,FinalMesh.TriangleIndices.Length/3);TemplateAccentTriangles.ValidateSubset(AccentEngravedTriangles,AccentTriangles,FinalMesh.TriangleIndices.Length/3);TemplateAccentPlane.Validate(AccentPlanes);if(Measurements.MinimumClearanceScope is not null and not "PlanarBoundaryV1"||(Measurements.MinimumClearanceScope is not null&&(!double.IsFinite(Measurements.MinimumClearance)||Measurements.MinimumClearance<0)))throw new InvalidDataException("模板净距测量来源或数值无效。");}
    public CadObject ToObject(Guid objectId){Validate();return ToValidatedObject(objectId);}
    /// <summary>
    /// The mesh is mapped into a unit box around its bounds. For example, X from 0 to 10 gives
    /// center 5 and size 10, so x=0 maps to -0.5. Normals are multiplied by size before
    /// renormalizing, so scaling by size gives back the original directions. Degenerate normals
    /// fall back to +Z.
    /// </summary>
    internal CadObject ToValidatedObject(Guid objectId){double minX=FinalMesh.Vertices.Min(v=>v.Position.X),maxX=FinalMesh.Vertices.Max(v=>v.Position.X),minY=FinalMesh.Vertices.Min(v=>v.Position.Y),maxY=FinalMesh.Vertices.Max(v=>v.Position.Y),minZ=FinalMesh.Vertices.Min(v=>v.Position.Z),maxZ=FinalMesh.Vertices.Max(v=>v.Position.Z);var size=new CadVector3(maxX-minX,maxY-minY,maxZ-minZ);var center=new CadVector3((maxX+minX)/2,(maxY+minY)/2,(maxZ+minZ)/2);CadVector3 U(CadVector3 n){var x=n.X*size.X;var y=n.Y*size.Y;var z=n.Z*size.Z;var l=Math.Sqrt(x*x+y*y+z*z);return l>1e-12?new CadVector3(x/l,y/l,z/l):new CadVector3(0,0,1);}var localMesh=new CadMeshData(FinalMesh.Vertices.Select(v=>v with{Position=new CadVector3((v.Position.X-center.X)/size.X,(v.Position.Y-center.Y)/size.Y,(v.Position.Z-center.Z)/size.Z),Normal=U(v.Normal)}).ToArray(),FinalMesh.TriangleIndices);
    // The transform has translation center, no rotation and scale size, which restores the
    // original vertex positions.
    return CadObject.Create(CadShapeKind.Combined,"姓名牌 · "+TextOutline.Text) with{Id=objectId,MeshData=localMesh,PrimitiveParameters=null,Transform=new CadTransform(center,CadVector3.Zero,size)};}
    /// <summary>
    /// Requires 1 to 4096 contours and at most 250,000 points in total (summed as long). Each
    /// contour needs at least three points, all finite and within ±limit on both axes.
    /// </summary>
    public static void ValidateContours(CadVector2[][]? contours,double limit){if(contours is null||contours.Length is <1 or>4096||contours.Sum(c=>(long)(c?.Length??0))>250_000||contours.Any(c=>c is null||c.Length<3||c.Any(p=>!double.IsFinite(p.X)||!double.IsFinite(p.Y)||Math.Abs(p.X)>limit||Math.Abs(p.Y)>limit)))throw new InvalidDataException("模板轮廓缺失、损坏或超过安全预算。");}}
