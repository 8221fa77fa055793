/*
 * Checks and fingerprints CAD job data held as JSON operation graphs, manifests and protocol
 * records. Parameter edits are accepted only when values alone change and every changed parameter
 * is reachable from an instanced part's operation tree. Placed parts must keep every transformed
 * bounding-box corner inside the printer's allowed volume. Protocol records are hashed with their
 * lists put in ordinal order, and Python build manifests must be bound to their input, candidate
 * and runtime hashes. Failures are reported as InvalidDataException with a code string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace TorviNia.AiServer.Contracts;
/// <summary>
/// The source's values are overwritten with the candidate's values, rebound, and the two canonical
/// hashes compared, so any difference other than the copied values fails as a structure change.
/// That check runs before the unchanged and non-geometry checks. A parameter missing from the
/// candidate fails early. Example: changing only "h" from 10 to 12, where "h" is a geometry
/// parameter, passes.
/// </summary>
public static class CadOperationsParameterUsage { public static void RequireValueEdit(JsonElement source,JsonElement candidate){var edited=System.Text.Json.Nodes.JsonNode.Parse(source.GetRawText())!.AsObject();var geometry=GeometryParameters(source);var changed=false;var nonGeometry=false;foreach(var parameter in source.GetProperty("parameters").EnumerateObject()){if(!candidate.GetProperty("parameters").TryGetProperty(parameter.Name,out var next))throw new InvalidDataException("PARAMETER_STRUCTURE_CHANGED");var value=next.GetProperty("value").GetDouble();if(value!=parameter.Value.GetProperty("value").GetDouble()){changed=true;nonGeometry|=!geometry.Contains(parameter.Name);}edited["parameters"]![parameter.Name]!["value"]=value;}if(CadOperationsCanonicalJson.Hash(CadDraftPolicy.Rebind(JsonSerializer.SerializeToElement(edited)))!=CadOperationsCanonicalJson.Hash(candidate))throw new InvalidDataException("PARAMETER_STRUCTURE_CHANGED");if(!changed)throw new InvalidDataException("PARAMETERS_UNCHANGED");if(nonGeometry)throw new InvalidDataException("PARAMETER_NOT_GEOMETRY_CONTROL");}
 /// <summary>
 /// Collects the parameter names reachable from instanced parts. Roots are the operation_id of each
 /// part that has an instance. Operations are then followed through their "inputs" depth-first, and
 /// the visited set stops repeat visits and cycles. Within each visited operation's "params", any
 /// object carrying a "parameter" string adds that name. The operation list is capped at 128
 /// entries with unique ids, because the count is checked before each add. The node counter is
 /// shared across the whole walk and capped at 32768, and nesting depth is capped at 32. An input
 /// naming an unknown operation fails.
 /// </summary>
 public static System.Collections.Generic.IReadOnlySet<string> GeometryParameters(JsonElement graph){CadOperationsCanonicalJson.Encode(graph);var ops=new System.Collections.Generic.Dictionary<string,JsonElement>(System.StringComparer.Ordinal);foreach(var op in graph.GetProperty("operations").EnumerateArray()) if(ops.Count>=128 || !ops.TryAdd(op.GetProperty("id").GetString()!,op))throw new InvalidDataException("PARAMETER_BINDING_INVALID");var instanced=graph.GetProperty("instances").EnumerateArray().Select(x=>x.GetProperty("part_id").GetString()!).ToHashSet(System.StringComparer.Ordinal);var roots=new System.Collections.Generic.Stack<string>(graph.GetProperty("parts").EnumerateArray().Where(x=>instanced.Contains(x.GetProperty("part_id").GetString()!)).Select(x=>x.GetProperty("operation_id").GetString()!));var visited=new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);var parameters=new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);var nodes=0;void Visit(JsonElement value,int depth){if(++nodes>32768 || depth>32)throw new InvalidDataException("PARAMETER_BINDING_LIMIT");if(value.ValueKind==JsonValueKind.Object){if(value.TryGetProperty("parameter",out var param))parameters.Add(param.GetString()!);foreach(var property in value.EnumerateObject()) Visit(property.Value,depth+1);}else if(value.ValueKind==JsonValueKind.Array)foreach(var item in value.EnumerateArray())Visit(item,depth+1);}while(roots.TryPop(out var id))if(visited.Add(id)){if(!ops.TryGetValue(id,out var op))throw new InvalidDataException("PARAMETER_BINDING_INVALID");Visit(op.GetProperty("params"),0);foreach(var input in op.GetProperty("inputs").EnumerateArray())roots.Push(input.GetString()!);}return parameters;} }
/// <summary>
/// The allowed region is centred on the origin in x and y and starts at the floor in z, with a
/// 0.001 tolerance on every face. For example, an x dimension of 200 accepts x from -100.001 to
/// 100.001. Non-finite coordinates are rejected. Lookup and parse failures in CheckBounds become
/// MANIFEST_BOUNDS_INVALID, while its own InvalidDataException codes pass through unchanged.
/// </summary>
public static class CadPrinterRegion { public static bool Contains(CadDesignPrinter printer,double x,double y,double z){printer.Validate();return double.IsFinite(x)&&double.IsFinite(y)&&double.IsFinite(z)&&Math.Abs(x)<=printer.AllowedDimension("x")/2+0.001&&Math.Abs(y)<=printer.AllowedDimension("y")/2+0.001&&z>=-0.001&&z<=printer.AllowedDimension("z")+0.001;} public static void RequireManifestBounds(CadDesignPrinter printer,JsonElement graph,JsonElement manifest)
 {printer.Validate();CadOperationsGraphValidator.Validate(graph);try{CheckBounds(printer,graph,manifest);}catch(Exception error) when(error is KeyNotFoundException or InvalidOperationException or ArgumentException or FormatException or OverflowException){throw new InvalidDataException("MANIFEST_BOUNDS_INVALID",error);}}
 /// <summary>
 /// Manifest parts are keyed by part_id, so a duplicate id makes ToDictionary throw, which is then
 /// reported as invalid bounds. The manifest's part ids must equal the graph's part ids as sets.
 /// </summary>
 private static void CheckBounds(CadDesignPrinter printer,JsonElement graph,JsonElement manifest){var parts=manifest.GetProperty("parts").EnumerateArray().ToDictionary(p=>p.GetProperty("part_id").GetString()!,StringComparer.Ordinal);var actual=parts.Keys.ToHashSet(StringComparer.Ordinal);if(!actual.SetEquals(graph.GetProperty("parts").EnumerateArray().Select(p=>p.GetProperty("part_id").GetString()!)))throw new InvalidDataException("MANIFEST_PARTS_MISMATCH");
 // Each instance must name a manifest part whose bounds are two finite xyz rows with min not above
 // max. The three bits of the corner index choose min or max per axis; for example, corner 5
 // (binary 101) is max x, min y, max z. The first three matrix rows multiply the homogeneous
 // point, so column 3 carries the translation.
 foreach(var instance in graph.GetProperty("instances").EnumerateArray()){var part=parts[instance.GetProperty("part_id").GetString()!];var bounds=part.GetProperty("bounds_mm").EnumerateArray().Select(row=>row.EnumerateArray().Select(v=>v.GetDouble()).ToArray()).ToArray();if(bounds.Length!=2||bounds.Any(b=>b.Length!=3||b.Any(v=>!double.IsFinite(v)))||Enumerable.Range(0,3).Any(i=>bounds[0][i]>bounds[1][i]))throw new InvalidDataException("MANIFEST_BOUNDS_INVALID");var matrix=instance.GetProperty("matrix").EnumerateArray().Select(row=>row.EnumerateArray().Select(v=>v.GetDouble()).ToArray()).ToArray();for(var corner=0;corner<8;corner++){var point=new[]{bounds[corner&1][0],bounds[(corner>>1)&1][1],bounds[(corner>>2)&1][2],1.0};var transformed=Enumerable.Range(0,3).Select(axis=>Enumerable.Range(0,4).Sum(i=>matrix[axis][i]*point[i])).ToArray();if(!Contains(printer,transformed[0],transformed[1],transformed[2]))throw new InvalidDataException("PRINTER_BOUNDING_BOX_OUTSIDE_ALLOWED_REGION");}}}}
/// <summary>
/// Goals are sorted by Id before hashing, so the input order does not change the hash. The
/// "goal-set" tag separates this hash from hashes of other record kinds.
/// </summary>
public static class CadProtocolHashes { public static string GoalSet(CadGoalSet goals)=>CadCanonicalJson.Hash("goal-set",goals with{Goals=goals.Goals.OrderBy(x=>x.Id,StringComparer.Ordinal).ToArray()});
 /// <summary>
 /// Sorted by Id just as goal sets are, under its own tag.
 /// </summary>
 public static string AssumptionSet(CadAssumptionSet assumptions)=>CadCanonicalJson.Hash("assumption-set",assumptions with{Assumptions=assumptions.Assumptions.OrderBy(x=>x.Id,StringComparer.Ordinal).ToArray()});
 /// <summary>
 /// Only the listed context fields go into the hash, with reference artifacts ordered by
 /// LocalInputId.
 /// </summary>
 public static string Context(CadJobContext context)=>CadCanonicalJson.Hash("context",new{context.ContextVersion,context.SnapshotIdentity,context.DesignDsl,context.Authorization,context.Capability,context.GoalSet,context.AssumptionSet,ReferenceArtifacts=context.ReferenceArtifacts.OrderBy(x=>x.LocalInputId,StringComparer.Ordinal).ToArray()});
 /// <summary>
 /// Takes the context hash as a field, so the input-manifest hash changes whenever the context hash
 /// does. Both lists are sorted by LocalInputId.
 /// </summary>
 public static string InputManifest(CadJobPrepare prepare,string contextHash,IReadOnlyList<CadJobArtifact> artifacts)=>CadCanonicalJson.Hash("input-manifest",new{ExpectedInputs=prepare.ExpectedInputs.OrderBy(x=>x.LocalInputId,StringComparer.Ordinal).ToArray(),Artifacts=artifacts.OrderBy(x=>x.LocalInputId,StringComparer.Ordinal).ToArray(),ContextHash=contextHash,prepare.CapabilityDigest,prepare.DataPolicy,prepare.Budget});
}
/// <summary>
/// The candidate is the input with its Checkpoint replaced by the manifest's "checkpoint" value.
/// That value is null when the JSON value is null.
/// </summary>
public static class CadPythonArtifactManifest { public static CadPythonSource Candidate(CadPythonSource input,JsonElement manifest)=>input with{Checkpoint=manifest.GetProperty("checkpoint").GetString()!};
  /// <summary>
  /// The manifest must be bound to this input: its source hash is the input's hash, its candidate
  /// source hash that of the candidate it names, and its runtime fingerprint the given hash. A
  /// checkpoint candidate needs a checkpoint. There are 1 to 8 distinct parts, each with finite
  /// bounds and exactly one STL artifact carrying a SHA-256 and a positive size.
  /// </summary>
  public static void Validate(CadPythonSource input,JsonElement manifest,string? runtime){input.Validate();try{Require(manifest.ValueKind==JsonValueKind.Object&&CadCanonicalJson.IsHash(runtime)&&manifest.GetProperty("runtime_fingerprint").GetString()==runtime);var candidate=Candidate(input,manifest);candidate.Validate();
    // Checkpoint mode needs a non-null checkpoint on the candidate; complete mode does not check
    // it.
    Require(manifest.GetProperty("source_hash").GetString()==input.InputHash()&&manifest.GetProperty("candidate_source_hash").GetString()==candidate.InputHash());var mode=manifest.GetProperty("candidate_mode").GetString();Require(mode is "complete" or "checkpoint"&&(mode!="checkpoint"||candidate.Checkpoint is not null));
    // Part ids must be distinct under ordinal comparison.
    var parts=manifest.GetProperty("parts").EnumerateArray().ToArray();var artifacts=manifest.GetProperty("artifacts").EnumerateArray().ToArray();Require(parts.Length is >=1 and <=8&&parts.Select(p=>p.GetProperty("part_id").GetString()).Distinct(StringComparer.Ordinal).Count()==parts.Length);
    // A null, empty or whitespace part_id is rejected. Indexing past the bounds arrays throws, and
    // that exception is reported under the same mismatch code.
    foreach(var part in parts){var id=part.GetProperty("part_id").GetString();var bounds=part.GetProperty("bounds_mm");Require(!string.IsNullOrWhiteSpace(id)&&Enumerable.Range(0,3).All(axis=>double.IsFinite(bounds[0][axis].GetDouble())&&double.IsFinite(bounds[1][axis].GetDouble())&&bounds[0][axis].GetDouble()<=bounds[1][axis].GetDouble()));
      // Only STL artifacts are counted here; artifacts in other formats are not checked.
      var stl=artifacts.Where(a=>a.GetProperty("part_id").GetString()==id&&a.GetProperty("format").GetString()=="stl").ToArray();Require(stl.Length==1&&CadCanonicalJson.IsHash(stl[0].GetProperty("sha256").GetString())&&stl[0].GetProperty("size_bytes").GetInt64()>0&&!string.IsNullOrWhiteSpace(stl[0].GetProperty("file").GetString()));}}
    catch(Exception ex) when(ex is KeyNotFoundException or InvalidOperationException or FormatException or IndexOutOfRangeException or ArgumentException){throw new InvalidDataException("PYTHON_MANIFEST_MISMATCH",ex);}} private static void Require(bool condition){if(!condition)throw new InvalidDataException("PYTHON_MANIFEST_MISMATCH");}}
/// <summary>
/// Parameter and Measure are optional and default to null.
/// </summary>
public sealed record CadPythonGoal(string Key,double Value,string Unit,string Command,string? Parameter=null,string? Measure=null);
