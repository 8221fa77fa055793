/*
 * Keeps CadQuery or Python model source code and its parameters, together with the hashes that tie
 * this source to the meshes built from it in a CadDocument. ApplyBuild imports an STL mesh and
 * keeps the identity and user scaling of the existing output object. It then builds a new source
 * stamped with its current input hash and validates the resulting document. Validate first checks
 * the inputs, then checks that the stamped hash still matches the inputs and that every recorded
 * mesh hash matches the mesh actually stored in the document.
 */
using TorviNia.Core.Exporting; using TorviNia.Core.Importing; using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Numerics; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.Json.Serialization;
namespace TorviNia.Core.Models;
public sealed record CadQuerySource(string Code,
 IReadOnlyList<CadQueryParameter> Parameters,Guid OutputId,CadVector3 BaseSize,string MeshHash)
{
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public string? NativePolicy {get;init;}
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public string? Checkpoint {get;init;}
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public IReadOnlyList<CadPythonOutputBinding>? NativeBindings {get;init;}
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public string? NativeRuntimeFingerprint {get;init;}
 /// <summary>
 /// Only this exact policy string counts as native, and ValidateInputs rejects any other non-null
 /// policy.
 /// </summary>
 [JsonIgnore]public bool IsNative=>NativePolicy=="native-python-v1";
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public string? LocalExecutionProvider {get;init;}
 /// <summary>
 /// Throws for non-native sources, so InputHash and ValidateInputs call it only after checking
 /// IsNative.
 /// </summary>
 public AiServer.Contracts.CadPythonSource ToNativeSource()=>IsNative?new(Code,
  Parameters.Select(p=>new AiServer.Contracts.CadPythonParameter(p.Id,p.Label,p.Unit,p.Value,p.Minimum,p.Maximum)).ToArray(),Checkpoint):throw new InvalidDataException("PYTHON_SOURCE_KIND_REQUIRED");
 public string Runtime {get;init;} = "cadquery-2.8.0-occt-7.9.3.1.1";
 public string BuiltInputHash {get;init;}=""; [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public Guid? CloudAdmissionId {get;init;}
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public Guid? CloudJobId {get;init;} [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public Guid? CloudModelId {get;init;} [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public JsonElement? ArtifactManifest {get;init;}
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public AiServer.Contracts.CadCloudProject? CloudHead {get;init;}
 /// <summary>
 /// Refused whenever any policy is set, even an unsupported one, and the inputs are validated
 /// before the legacy contract is built.
 /// </summary>
 public AiServer.Contracts.CadLegacySource ToLegacySource(){if(NativePolicy!=null)throw new InvalidDataException("NATIVE_SOURCE_NOT_LEGACY");ValidateInputs();return new AiServer.Contracts.CadLegacySource(Code,Runtime,
  Parameters.Select(p=>new AiServer.Contracts.CadLegacyParameter(p.Id,p.Label,p.Unit,p.Value,p.Minimum,p.Maximum)).ToArray());}
 /// <summary>
 /// Parameters are sorted by Id with ordinal comparison, so reordering them does not change the
 /// hash, while any change to the code, runtime or a parameter value does.
 /// </summary>
 public string InputHash=>IsNative?ToNativeSource().InputHash():Hash(Encoding.UTF8.GetBytes(Code+"\n"+
  Runtime+"\n"+JsonSerializer.Serialize(Parameters.OrderBy(p=>p.Id,StringComparer.Ordinal))));
 /// <summary>
 /// Requires non-blank code of at most 131072 UTF-8 bytes and 1 to 32 non-null parameters with
 /// unique ids. Each id is a lowercase letter followed by up to 47 lowercase letters, digits or
 /// underscores. Labels must be non-blank and at most 80 characters, and ratio units are accepted
 /// only for native sources. Values must be finite with Minimum &lt;= Value &lt;= Maximum, so Value
 /// 5 with range 0..4 fails.
 /// </summary>
 public void ValidateInputs(){bool bad=string.IsNullOrWhiteSpace(Code)||Encoding.UTF8.GetByteCount(Code)>131072||
   Parameters==null||Parameters.Count is <1 or>32||Parameters.Any(p=>p==null)||Parameters.Select(p=>p.Id).Distinct(StringComparer.Ordinal).Count()!=Parameters.Count||
   Parameters.Any(p=>!System.Text.RegularExpressions.Regex.IsMatch(p.Id??"","^[a-z][a-z0-9_]{0,47}$")||string.IsNullOrWhiteSpace(p.Label)||p.Label.Length>80||
   p.Unit is not("mm" or "deg" or "count") && !(IsNative && p.Unit=="ratio")||!double.IsFinite(p.Value)||
 !double.IsFinite(p.Minimum)||!double.IsFinite(p.Maximum)||p.Minimum>p.Maximum||p.Value<p.Minimum||p.Value>p.Maximum)||
 Runtime !="cadquery-2.8.0-occt-7.9.3.1.1"; if(bad)throw new InvalidDataException("CadQuery 源工程合同无效或执行环境不支持。");
 if(NativePolicy!=null&&!IsNative)throw new InvalidDataException("PYTHON_POLICY_UNSUPPORTED");
 // A local provider is accepted only with exactly "desktop-codex-v1", a native source, and no
 // cloud ids or cloud head.
 if(LocalExecutionProvider!=null&&(LocalExecutionProvider!="desktop-codex-v1"||!IsNative||CloudAdmissionId!=null||CloudJobId!=null||CloudModelId!=null||CloudHead!=null))
  throw new InvalidDataException("LOCAL_NATIVE_CLOUD_BINDING_FORBIDDEN");if(IsNative)ToNativeSource().Validate();
 }
 /// <summary>
 /// A mismatch between BuiltInputHash and InputHash means the inputs changed after the last build,
 /// so the cached model cannot be saved as their result.
 /// </summary>
 public void Validate(CadDocument document){ValidateInputs();if(BuiltInputHash!=InputHash||document.Procedural!=null) throw new InvalidDataException("源参数尚未重建，不能把旧模型作为新参数结果保存。");
  if(IsNative){if(CloudAdmissionId!=null||ArtifactManifest==null||!AiServer.Contracts.CadCanonicalJson.IsHash(NativeRuntimeFingerprint)||NativeBindings==null||NativeBindings.Count is <1 or>8)
   throw new InvalidDataException("PYTHON_CLOUD_BINDING_INVALID");var source=ToNativeSource();AiServer.Contracts.CadPythonArtifactManifest.Validate(source,ArtifactManifest.Value,NativeRuntimeFingerprint);
   // The part ids listed in the manifest must equal the binding names as a set, and no two
   // bindings may point at the same object.
   var manifestParts=ArtifactManifest.Value.GetProperty("parts").EnumerateArray().Select(p=>p.GetProperty("part_id").GetString()).ToHashSet(StringComparer.Ordinal);
   if(!manifestParts.SetEquals(NativeBindings.Select(b=>b.Name))||NativeBindings.Select(b=>b.ObjectId).Distinct().Count()!=NativeBindings.Count)throw new InvalidDataException("PYTHON_OUTPUT_BINDING_INVALID");
   // SingleOrDefault throws if an id occurs twice, and a missing object or mesh counts as a cache
   // mismatch.
   foreach(var binding in NativeBindings)if(document.Objects.SingleOrDefault(x=>x.Id==binding.ObjectId)?.MeshData is not {} m||GeometryHash(m) != binding.MeshHash)throw new InvalidDataException("PYTHON_CACHE_MISMATCH");}
  else if(CloudJobId!=null&&(CloudAdmissionId==null||CloudModelId==null||ArtifactManifest==null))throw new InvalidDataException("LEGACY_CLOUD_BINDING_INVALID");
  // ArtifactManifest is non-null here, because the check above already rejected legacy cloud jobs
  // without one.
  if(!IsNative&&CloudJobId!=null)AiServer.Contracts.CadLegacyArtifactManifest.Validate(ToLegacySource(),ArtifactManifest!.Value,"e4187868aa8927eadd6f536de0c0f30a6617a962fc1635281c8c66156d5a1202");
  // BaseSize must be finite and positive because ApplyBuild divides by each of its axes.
  var output=document.Objects.SingleOrDefault(x=>x.Id==OutputId);if(output?.MeshData is not{} mesh ||MeshHash!=GeometryHash(mesh)||
   !double.IsFinite(BaseSize.X)||!double.IsFinite(BaseSize.Y)||!double.IsFinite(BaseSize.Z)||
   BaseSize.X<=0||BaseSize.Y<=0||BaseSize.Z<=0)throw new InvalidDataException("CadQuery 缓存与源工程不一致，不能静默固化或覆盖源对象。"); }
 /// <summary>
 /// Streams the JSON straight into SHA-256 without buffering it, and FlushFinalBlock must run
 /// before sha.Hash is read.
 /// </summary>
 public static string GeometryHash(CadMeshData mesh){using var sha=SHA256.Create();using var stream=new CryptoStream(Stream.Null,sha,CryptoStreamMode.Write);JsonSerializer.Serialize(stream,mesh);stream.FlushFinalBlock();return Convert.ToHexStringLower(sha.Hash!);}
 public static string Hash(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
 public static CadDocument ApplyBuild(CadDocument baseline,string code,IReadOnlyList<CadQueryParameter> parameters,byte[] stl,string name){
  // Validating the old source first makes a stale or inconsistent cache throw before anything is
  // replaced. A first build takes the imported object's id as the output id.
  var old=baseline.CadQuery;old?.Validate(baseline);var tool=ImportedMeshFactory.Create(StlMeshImporter.Import(stl),name);var output=old?.OutputId??tool.Id;var upper=tool.Transform.Size;
  // The scale is the user's size relative to the old base size, so base 10 with existing size 20
  // gives 2, and a new raw height of 12 becomes 24.
  if(old!=null){var existing=baseline.GetRequiredObject(output);var scale=new CadVector3(existing.Transform.Size.X/old.BaseSize.X,existing.Transform.Size.Y/old.BaseSize.Y,existing.Transform.Size.Z/old.BaseSize.Z);
   // Shifts the position along the object's local Z by half the height change as a fraction of the
   // old base height, so base Z 10 and new Z 14 give 0.2 before the transform. TransformNormal
   // ignores translation.
   var offset=Vector3.TransformNormal(new(0,0,(float)((upper.Z-old.BaseSize.Z)/(2*old.BaseSize.Z))),existing.Transform.CreateMatrix());
 tool=tool with {Id=output,Name=existing.Name,ItemId=existing.ItemId,Appearance=existing.Appearance,IsVisible=existing.IsVisible,Role=existing.Role,
   Transform=existing.Transform with {Size=new(upper.X*scale.X,upper.Y*scale.Y,upper.Z*scale.Z),Position=existing.Transform.Position+new CadVector3(offset.X,offset.Y,offset.Z)}};}
  // The new source is always non-native and carries over only the admission and model ids, so
  // CloudJobId stays null and the legacy manifest check is skipped.
  var source=new CadQuerySource(code,parameters.ToArray(),output,upper,GeometryHash(tool.MeshData)){CloudAdmissionId=old?.CloudAdmissionId,CloudModelId=old?.CloudModelId};
  // BuiltInputHash is set afterwards because InputHash is computed from the record's own fields.
  // The finished document is validated before it is returned, so any inconsistency throws.
  source=source with{BuiltInputHash=source.InputHash};var document=(old==null?baseline.Add(tool):baseline.Replace(tool))with{CadQuery=source};source.Validate(document);return document; }
}
