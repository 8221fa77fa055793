/*
 * Checks a CAD operation graph, given as JSON, against a strict contract and throws
 * InvalidDataException on the first breach. Validate wraps the whole pass. ValidateGraph walks the
 * sections in a fixed order: parameters, operations, parts, instances, checks, constraints. Each
 * section may only reference ids collected by the sections before it. Numeric fields go through
 * Number, which accepts literals, parameter references or small arithmetic expressions, all
 * bounded to ±1e6. Five operation types get extra geometric checks in ValidateAdvanced.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace TorviNia.AiServer.Contracts;
public static class CadOperationsGraphValidator
{
 /// <summary>
 /// Maps each operation type to the exact set of parameter names its "params" object must have. The
 /// boolean types take no parameters.
 /// </summary>
 static readonly IReadOnlyDictionary<string,string[]> Fields=new Dictionary<string,string[]>{["box"]=new[]{"width","depth","height"},["cylinder"]=new[]{"radius","height"},["polygon_extrude"]=new[]{"points","height","plane"},["union"]=[],["cut"]=[],["intersect"]=[],["transform"]=new[]{"translation","axis","angle"},["mirror"]=new[]{"normal","origin"},["linear_array"]=new[]{"count","step"},["revolve"]=new[]{"points","angle"},["sweep"]=new[]{"path","radius"},["fillet"]=new[]{"edges","size"},["chamfer"]=new[]{"edges","size"},["text_relief"]=new[]{"text","font","height","depth","mode","face","offset","x_direction"}};
 /// <summary>
 /// Builds a new array, sorted by ordinal order, on every access.
 /// </summary>
 public static IReadOnlyList<string> SupportedOperations=>Fields.Keys.Order(StringComparer.Ordinal).ToArray();
 /// <summary>
 /// The canonical encoding runs outside the try, so its exceptions are not wrapped. Library
 /// exceptions from inside the pass are rethrown as CONTRACT_INVALID: for example, GetString on a
 /// non-string throws InvalidOperationException, and GetInt32 on 1.5 throws FormatException.
 /// Exceptions that Require throws pass through unchanged.
 /// </summary>
 public static void Validate(JsonElement graph){CadOperationsCanonicalJson.Encode(graph);try{ValidateGraph(graph);}catch(Exception error) when(error is KeyNotFoundException or InvalidOperationException or FormatException or OverflowException or ArgumentException){throw new InvalidDataException("CONTRACT_INVALID",error);}}
 static void ValidateGraph(JsonElement graph)
 {
  // A "draft" key adds one allowed top-level field and triggers the draft metadata check. Without
  // it, any extra or missing top-level key is rejected.
  if(graph.TryGetProperty("draft",out _)){Exact(graph,"schema_version","parameters","operations","parts","instances","checks","constraints","draft");CadDraftPolicy.ValidateMetadata(graph);}else Exact(graph,"schema_version","parameters","operations","parts","instances","checks","constraints");
  Require(graph.GetProperty("schema_version").ValueKind==JsonValueKind.Number&&graph.GetProperty("schema_version").GetInt32()==1);
  var parameters=new Dictionary<string,double>(StringComparer.Ordinal); var pv=graph.GetProperty("parameters");Require(pv.ValueKind==JsonValueKind.Object&&pv.EnumerateObject().Count()<=32);
  // Parameter bounds must be literal numbers, not expressions. The value must lie within [minimum,
  // maximum]. A "count" parameter must be whole, so a value of 3.5 fails. A repeated name makes
  // Dictionary.Add throw ArgumentException, which Validate wraps.
  foreach(var p in pv.EnumerateObject()){Id(p.Name);Exact(p.Value,"label","value","minimum","maximum","unit");var u=p.Value.GetProperty("unit").GetString();Text(p.Value.GetProperty("label"),80);Require(u=="mm"||u=="deg"||u=="count");foreach(var k in new[]{"value","minimum","maximum"})Require(p.Value.GetProperty(k).ValueKind==JsonValueKind.Number);var number=Number(p.Value.GetProperty("value"),parameters);var minimum=Number(p.Value.GetProperty("minimum"),parameters);var maximum=Number(p.Value.GetProperty("maximum"),parameters);Require(minimum<=number&&number<=maximum&&(u!="count"||number==Math.Truncate(number)));parameters.Add(p.Name,number);}
  var operations=new HashSet<string>(StringComparer.Ordinal);
  // Inputs must name operations declared earlier, so forward references and cycles are impossible.
  // Primitives take 0 inputs, union, cut and intersect take at least 2, and every other type takes
  // exactly 1. Types that ValidateAdvanced does not handle fall back to a generic check: "plane"
  // is an enum, "points" are 2D rows, the listed vector keys are 3D, and anything else is a
  // scalar.
  foreach(var op in Array(graph.GetProperty("operations"),1,128)){Exact(op,"id","type","version","inputs","params");var id=op.GetProperty("id").GetString();Id(id);Require(!operations.Contains(id));var type=op.GetProperty("type").GetString();Require(Fields.ContainsKey(type)&&op.GetProperty("version").ValueKind==JsonValueKind.Number&&op.GetProperty("version").GetInt32()==1);var inputs=Array(op.GetProperty("inputs"),0,16).Select(x=>x.GetString()).ToArray();Require(inputs.All(operations.Contains));var expected=type is "box" or "cylinder" or "polygon_extrude" or "revolve" or "sweep"?0:type is "union" or "cut" or "intersect"?-1:1;Require(expected<0?inputs.Length>=2:inputs.Length==expected);var args=op.GetProperty("params");Exact(args,Fields[type]);if(ValidateAdvanced(type,args,parameters)){operations.Add(id);continue;}foreach(var p in args.EnumerateObject()){if(p.Name=="plane"){var value=p.Value.GetString();Require(value is "XY" or "YZ" or "XZ");}else if(p.Name=="points"){foreach(var row in Array(p.Value,3,128))foreach(var pair in Array(row,2,2))Number(pair,parameters);}else if(p.Name is "translation" or "axis" or "normal" or "origin" or "step"){foreach(var axis in Array(p.Value,3,3))Number(axis,parameters);}else Number(p.Value,parameters);}operations.Add(id);}
  // A part may point at any operation, not only the last one.
  var parts=new HashSet<string>(StringComparer.Ordinal);foreach(var part in Array(graph.GetProperty("parts"),1,16)){Exact(part,"part_id","name","operation_id");var id=part.GetProperty("part_id").GetString();Id(id);Require(parts.Add(id));Text(part.GetProperty("name"),80);Require(operations.Contains(part.GetProperty("operation_id").GetString()!));}
  var instances=new HashSet<string>(StringComparer.Ordinal); var targets=new HashSet<string>(StringComparer.Ordinal);
  // The upper-left 3×3 block must have orthonormal columns within 1e-5. Its determinant, taken as
  // row0 · (row1 × row2), must be 1, so reflections are rejected. For example, diag(-1,1,1) passes
  // the orthonormality test but fails on a determinant of -1. The final SetEquals requires every
  // part to be instantiated at least once.
  foreach(var instance in Array(graph.GetProperty("instances"),1,32)){Exact(instance,"instance_id","part_id","matrix");var id=instance.GetProperty("instance_id").GetString();var part=instance.GetProperty("part_id").GetString();Id(id);Require(instances.Add(id)&&parts.Contains(part!));targets.Add(part!);var matrix=Array(instance.GetProperty("matrix"),4,4).Select(row=>Array(row,4,4).Select(x=>{Require(x.ValueKind==JsonValueKind.Number);return Number(x,parameters);}).ToArray()).ToArray();Require(matrix[3].SequenceEqual(new double[]{0,0,0,1}));for(int i=0;i<3;i++)for(int j=0;j<3;j++)Require(Math.Abs(Enumerable.Range(0,3).Sum(k=>matrix[k][i]*matrix[k][j])-(i==j?1:0))<.00001);Require(Math.Abs(Enumerable.Range(0,3).Sum(i=>matrix[0][i]*(matrix[1][(i+1)%3]*matrix[2][(i+2)%3]-matrix[1][(i+2)%3]*matrix[2][(i+1)%3]))-1)<.00001);}Require(parts.SetEquals(targets));
  // The id and part_id are read before Exact, so if either is missing, the KeyNotFoundException
  // surfaces as CONTRACT_INVALID. Measurement checks need an expected value above 0 and a
  // tolerance within [0,1].
  var checks=new HashSet<string>(StringComparer.Ordinal);foreach(var check in Array(graph.GetProperty("checks"),0,64)){var id=check.GetProperty("id").GetString();Id(id);Require(checks.Add(id)&&parts.Contains(check.GetProperty("part_id").GetString()!));var type=check.GetProperty("type").GetString();if(type=="point_material"){Exact(check,"id","part_id","type","point","inside");foreach(var c in Array(check.GetProperty("point"),3,3))Number(c,parameters);var inside=check.GetProperty("inside");Require(inside.ValueKind is JsonValueKind.True or JsonValueKind.False);
   }else{Require(type is "dimension" or "volume" or "solid_count");Exact(check,type=="dimension"?new[]{"id","part_id","type","axis","expected","tolerance"}:new[]{"id","part_id","type","expected","tolerance"});if(type=="dimension")Require(check.GetProperty("axis").GetString() is "x" or "y" or "z");Require(Number(check.GetProperty("expected"),parameters)>0);var tolerance=Number(check.GetProperty("tolerance"),parameters);Require(tolerance>=0&&tolerance<=1);}
  }
  // "eq" compares within 1e-6. An unknown operator evaluates to false and is rejected.
  var constraints=new HashSet<string>(StringComparer.Ordinal);foreach(var c in Array(graph.GetProperty("constraints"),0,64)){Exact(c,"id","left","operator","right");var id=c.GetProperty("id").GetString();Id(id);Require(constraints.Add(id));var left=Number(c.GetProperty("left"),parameters);var right=Number(c.GetProperty("right"),parameters);var op=c.GetProperty("operator").GetString();Require(op switch{"lt"=>left<right,"le"=>left<=right,"eq"=>Math.Abs(left-right)<=.000001,"ge"=>left>=right,"gt"=>left>right,_=>false});}
 }
 /// <summary>
 /// Returns true when it has fully validated the type. Returning false sends the caller to the
 /// generic per-field checks.
 /// </summary>
 static bool ValidateAdvanced(string type,JsonElement args,IReadOnlyDictionary<string,double> parameters)
 {
  double N(JsonElement value)=>Number(value,parameters);
  double[] V(JsonElement value,int length)=>Array(value,length,length).Select(N).ToArray();
  void Range(string key,double low,double high){var number=N(args.GetProperty(key));Require(number>=low&&number<=high);}
  if(type=="revolve")
  {
   var points=Array(args.GetProperty("points"),3,128).Select(x=>V(x,2)).ToArray();
   // Radii lie in [0,500] and heights within ±1000. At least one point must lie more than 0.005
   // off the axis, so the profile is not degenerate.
   Require(points.All(p=>p[0]>=0&&p[0]<=500&&Math.Abs(p[1])<=1000)&&points.Any(p=>p[0]>0.005));
   // Duplicate points are detected by exact coordinate equality only.
   Require(points.Select(p=>(p[0],p[1])).Distinct().Count()==points.Length);
   Range("angle",.1,360);return true;
  }
  if(type=="sweep")
  {
   var path=Array(args.GetProperty("path"),2,64).Select(x=>V(x,3)).ToArray();
   Require(path.All(p=>p.All(x=>Math.Abs(x)<=1000)));
   // The squared distance between consecutive points must exceed 0.0001, which means the points
   // are more than 0.01 apart.
   for(int i=1;i<path.Length;i++)Require(path[i].Zip(path[i-1],(a,b)=>(a-b)*(a-b)).Sum()>.0001);
   Range("radius",.01,100);return true;
  }
  // Each edge needs a kind of LINE or CIRCLE, a center, a positive length and a tolerance in (0,
  // 0.01].
  if(type=="fillet"||type=="chamfer")
  {Range("size",.01,100);foreach(var edge in Array(args.GetProperty("edges"),1,64)){Exact(edge,"kind","center","length","tolerance");var kind=edge.GetProperty("kind").GetString();Require(kind is "LINE" or "CIRCLE");V(edge.GetProperty("center"),3);Require(N(edge.GetProperty("length"))>0);var tolerance=N(edge.GetProperty("tolerance"));Require(tolerance>0&&tolerance<=.01);}return true;}
  if(type!="text_relief")return false;
  Text(args.GetProperty("text"),32);
  // Control characters are rejected, and only one fixed font name is accepted.
  Require(!args.GetProperty("text").GetString()!.Any(char.IsControl)&&args.GetProperty("font").GetString()=="noto-serif-cjk-sc"&&args.GetProperty("mode").GetString() is "emboss" or "engrave");
  Range("height",1,100);Range("depth",.05,20);V(args.GetProperty("offset"),2);
  var face=args.GetProperty("face");Exact(face,"center","normal","area","tolerance");V(face.GetProperty("center"),3);var normal=V(face.GetProperty("normal"),3);var xdir=V(args.GetProperty("x_direction"),3);
  // Both vectors must have a squared length of 1 within 1e-6 and must be perpendicular within
  // 1e-6.
  Require(Math.Abs(normal.Sum(x=>x*x)-1)<.000001&&Math.Abs(xdir.Sum(x=>x*x)-1)<.000001&&Math.Abs(normal.Zip(xdir).Sum(v=>v.First*v.Second))<.000001);
  var faceTolerance=N(face.GetProperty("tolerance"));Require(N(face.GetProperty("area"))>0&&faceTolerance>0&&faceTolerance<=.01);return true;
 }
 /// <summary>
 /// Evaluates a literal, a {"parameter"} reference or an {"op","args"} node recursively, down to a
 /// depth of 12. For example, {"op":"sub","args":[10,{"parameter":"wall"}]} with wall=2 yields 8.
 /// </summary>
 static double Number(JsonElement value,IReadOnlyDictionary<string,double> parameters,int depth=0)
 {
  Require(depth<=12);double result;
  if(value.ValueKind==JsonValueKind.Number)result=value.GetDouble();else{Require(value.ValueKind==JsonValueKind.Object);
  // Only parameters already added are visible, so a parameter cannot reference one declared after
  // it.
  if(value.TryGetProperty("parameter",out var ref0)){Exact(value,"parameter");Require(parameters.ContainsKey(ref0.GetString()!));result=parameters[ref0.GetString()!];}
  else{Exact(value,"op","args");var op=value.GetProperty("op").GetString();var args=Array(value.GetProperty("args"),2,8).Select(x=>Number(x,parameters,depth+1)).ToArray();Require(op is not("sub" or "div")||args.Length==2);result=op switch{"add"=>args.Sum(),"sub"=>args[0]-args[1],"mul"=>args.Aggregate(1.0,(a,b)=>a*b),"div"when args[1]!=0=>args[0]/args[1],"min"=>args.Min(),"max"=>args.Max(),_=>throw new InvalidDataException("EXPRESSION_INVALID")};}
  }
  // The bound applies at every nesting level, not only to the final result.
  Require(double.IsFinite(result)&&Math.Abs(result)<=1e6);
  return result;
 }
 /// <summary>
 /// Returns a copy of the elements once the kind and length are within [min, max].
 /// </summary>
 static JsonElement[] Array(JsonElement value,int min,int max){Require(value.ValueKind==JsonValueKind.Array&&value.GetArrayLength()>=min&&value.GetArrayLength()<=max);return value.EnumerateArray().ToArray();}
 /// <summary>
 /// Requires an object whose property names match the given set exactly.
 /// </summary>
 static void Exact(JsonElement value,params string[] fields){Require(value.ValueKind==JsonValueKind.Object&&value.EnumerateObject().Select(x=>x.Name).ToHashSet(StringComparer.Ordinal).SetEquals(fields));}
 /// <summary>
 /// An id is a lowercase letter followed by at most 47 lowercase letters, digits or underscores.
 /// </summary>
 static void Id(string? value){Require(value is not null&&Regex.IsMatch(value,"^[a-z][a-z0-9_]{0,47}$"));}
 /// <summary>
 /// Rejects a null, empty or whitespace-only string, and any string longer than max UTF-16 units.
 /// </summary>
 static void Text(JsonElement value,int max){var text=value.GetString();Require(!string.IsNullOrWhiteSpace(text)&&text.Length<=max);}
 static void Require(bool condition){if(!condition)throw new InvalidDataException("CONTRACT_INVALID");}
}
