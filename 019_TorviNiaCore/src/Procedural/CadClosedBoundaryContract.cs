/*
 * Checks CAD node parameters against exact shapes and rejects anything else with an
 * InvalidDataException whose message is a fixed code. A fill-boundary node must reference three to
 * eight distinct version-1 nurbsCurve nodes and carry one boolean flag per input. A constrained
 * sketch is read from a JSON object with exactly seven members, screened for repeated names at
 * every depth, deserialized case-sensitively and then validated.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace TorviNia.Core.Procedural;
public static class CadClosedBoundaryParameters
{
 public static int Validate(CadBrepNode node,IReadOnlyList<CadBrepNode> nodes)
 {
  ArgumentNullException.ThrowIfNull(node);ArgumentNullException.ThrowIfNull(nodes);
  JsonElement p=node.Parameters;int n=node.Inputs.Count;
  // SingleOrDefault throws if two nodes share an id, so an ambiguous reference fails instead of
  // resolving to one of them.
  if(n is< 3 or> 8||node.Inputs.Distinct(StringComparer.Ordinal).Count()!=node.Inputs.Count||node.Inputs.Any(i=>nodes.SingleOrDefault(x=>x.Id==i) is not {} curve||curve.Kind!="nurbsCurve"||curve.Version!=1))throw new InvalidDataException("FILL_BOUNDARY_INPUTS");
  // Version 1 takes no method member, and version 2 must name quadraticXY exactly, as a JSON
  // string.
  if(p.ValueKind!=JsonValueKind.Object||node.Version is not(1 or 2)||(node.Version==2 && (!p.TryGetProperty("method",out var m)||m.ValueKind!=JsonValueKind.String||m.GetString()!="quadraticXY")))throw new InvalidDataException("FILL_BOUNDARY_METHOD");
  // Use ordinal names and value kinds deliberately: alternate JSON spellings or numeric-looking names are not aliases for these closed parameter sets.
  if(p.ValueKind!=JsonValueKind.Object||(p.EnumerateObject().Count()!=(node.Version==2 ? 2 : 1)||!p.TryGetProperty("reversed",out var r)||r.ValueKind!=JsonValueKind.Array||r.GetArrayLength()!=node.Inputs.Count||r.EnumerateArray().Any(value=>value.ValueKind is not(JsonValueKind.True or JsonValueKind.False))))throw new InvalidDataException("FILL_BOUNDARY_DIRECTIONS");
  return 256;
 }
}
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadSketchSegment(Guid Id,IReadOnlyList<int> Points);
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadSketchConstraint(
 Guid Id,
 string Kind,
 int? First=null,
 int? Second=null,
 int? Axis=null,
 double? Value=null,
 Guid? Segment=null,
 bool? AtEnd=null);
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed partial record CadConstrainedSketchDefinition(
 IReadOnlyList<double> Origin,
 IReadOnlyList<double> XAxis,
 IReadOnlyList<double> YAxis,
 IReadOnlyList<double[]> Poles,
 IReadOnlyList<CadSketchSegment> Segments,
 IReadOnlyList<CadSketchConstraint> Constraints,
 bool Closed)
{
 // Disallow rejects unknown and misspelled members.
 private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){PropertyNameCaseInsensitive=false};
 /// <summary>
 /// Exactly seven members, including closed, are required before deserializing. Duplicate names are
 /// rejected first, and a JsonException is rewrapped under the same code.
 /// </summary>
 public static CadConstrainedSketchDefinition Read(JsonElement parameters)
 {try{if(parameters.ValueKind!=JsonValueKind.Object||parameters.EnumerateObject().Count()!=7||!parameters.TryGetProperty("closed",out var c))throw new InvalidDataException("SKETCH_PARAMETERS_INVALID");RejectDuplicates(parameters);var value=JsonSerializer.Deserialize<CadConstrainedSketchDefinition>(parameters,Json)??throw new InvalidDataException("SKETCH_PARAMETERS_INVALID");value.Validate();return value;}catch(JsonException e){throw new InvalidDataException("SKETCH_PARAMETERS_INVALID",e);}}
 /// <summary>
 /// Null fails the pattern, so only indexes from 0 up to Poles.Count minus one pass.
 /// </summary>
 private bool Point(int? index)=>index is>=0 and {} i&&i<Poles.Count;
 /// <summary>
 /// Only first's length is iterated, so second must be at least as long, and any extra elements of
 /// second are ignored.
 /// </summary>
 private static double Dot(IReadOnlyList<double>first,IReadOnlyList<double>second)=>first.Select((value,index)=>value*second[index]).Sum();
 /// <summary>
 /// Example: [0, 100000, 0] with length 3 fails the ±10000 limit.
 /// </summary>
 private static void Vector(IReadOnlyList<double> value,int length){if(value==null||value.Count!=length||value.Any(x=>!double.IsFinite(x)||Math.Abs(x)>10000))throw new InvalidDataException("SKETCH_COORDINATE_RANGE");}
 /// <summary>
 /// Recursion covers nested objects inside arrays too, comparing names ordinally.
 /// </summary>
 private static void RejectDuplicates(JsonElement element){if(element.ValueKind==JsonValueKind.Object){var s=new HashSet<string>(StringComparer.Ordinal);foreach(var p in element.EnumerateObject()){if(!s.Add(p.Name))throw new InvalidDataException("SKETCH_PARAMETERS_INVALID");RejectDuplicates(p.Value);}}else if(element.ValueKind==JsonValueKind.Array)foreach(var child in element.EnumerateArray())RejectDuplicates(child);}
 private bool OutsidePoles(int index)=>index<0||!(index<Poles.Count);
}
public sealed class CadSketchConstraintException(string code,IReadOnlyList<Guid> constraints):InvalidOperationException(code){public string Code{get;} = code;public IReadOnlyList<Guid> Constraints{get;} = constraints;}
