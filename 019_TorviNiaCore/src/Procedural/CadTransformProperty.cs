/*
 * Maps nine transform property paths (size, position and rotation, each with x, y and z) onto a
 * CadObject's vectors, onto per-object edit overrides and onto numeric operation bindings, and
 * separately validates the JSON parameters of a variable fillet. Every public path method rejects
 * a path outside Paths with InvalidDataException PARAMETER_INVALID, either through Check (directly
 * or via Vector) or through a switch default. Component and WithComponent look only at the final
 * letter, so they rely on that earlier check. WriteOverride reads existing per-component values
 * through Override and records in InheritedTransformComponents which components of a group fall
 * back to the object.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
namespace TorviNia.Core.Procedural;
public static class CadTransformProperty
{
 /// <summary>
 /// The nine accepted paths in a fixed order. WriteOverride filters this list by group prefix, and
 /// Check tests membership with ordinal comparison, so case matters.
 /// </summary>
 public static IReadOnlyList<string> Paths{get;}=System.Array.AsReadOnly(new[]{"transform.size.x","transform.size.y","transform.size.z","transform.position.x","transform.position.y","transform.position.z","transform.rotation.x","transform.rotation.y","transform.rotation.z"});
 public static double Read(CadObject item,string path){return Component(Vector(item,path),path);}
 /// <summary>
 /// Returns null both when there is no edit and when the component is listed as inherited.
 /// Otherwise it picks the group vector by prefix, with rotation as the fallback, and still returns
 /// null when that vector is unset.
 /// </summary>
 public static double? Override(CadDirectObjectEdit? edit,string path)
 {
  Check(path);
  if(edit is null||edit.InheritedTransformComponents?.Contains(path,System.StringComparer.Ordinal)==true)return null;
  var vector=path.StartsWith("transform.size.",System.StringComparison.Ordinal)?edit.Size:path.StartsWith("transform.position.",System.StringComparison.Ordinal)?edit.Position:edit.Rotation;
  return vector is{} value?Component(value,path):null;
 }
 /// <summary>
 /// Returns a copy of the object with one component of the group replaced; the other two keep the
 /// values Vector reads.
 /// </summary>
 public static CadObject Set(CadObject item,string path,double value)
 {
  var vector=WithComponent(Vector(item,path),path,value);
  var transform=path.StartsWith("transform.size.",System.StringComparison.Ordinal)?item.Transform with{Size=vector}:path.StartsWith("transform.position.",System.StringComparison.Ordinal)?item.Transform with{Position=vector}:item.Transform with{RotationDegrees=vector};
  return item with{Transform=transform};
 }
 /// <summary>
 /// Example: with no size override, setting size.x to 5 marks y and z as inherited and stores the
 /// actual size with X=5. Clearing x again makes all three inherited, so Size becomes null and the
 /// list becomes empty.
 /// </summary>
 public static CadDirectObjectEdit WriteOverride(CadDirectObjectEdit edit,CadObject actual,string path,double? value,string actor)
 {
  // Dropping the final letter turns "transform.size.x" into "transform.size.", which selects that
  // path's group of three.
  Check(path);var prefix=path[..^1];var inherited=(edit.InheritedTransformComponents??System.Array.Empty<string>()).ToHashSet(System.StringComparer.Ordinal);
  // Components of the group with no current override are marked inherited first, so giving one
  // component a value does not silently override its siblings.
  foreach(var item in Paths.Where(p=>p.StartsWith(prefix,System.StringComparison.Ordinal)))if(Override(edit,item)is null)inherited.Add(item);
  if(value is null)inherited.Add(path);else inherited.Remove(path);
  // The vector starts from the object's actual values, then takes each existing override and
  // finally the new value, so inherited siblings still hold the object's numbers.
  var vector=Vector(actual,path);foreach(var item in Paths.Where(p=>p.StartsWith(prefix,System.StringComparison.Ordinal)))if(Override(edit,item)is{} value2)vector=WithComponent(vector,item,value2);if(value is{} assigned)vector=WithComponent(vector,path,assigned);
  // This is true when every component of the group is in the inherited set. In that case the group
  // vector becomes null and the group's entries are dropped from the list.
  var allOverridden=Paths.Where(p=>p.StartsWith(prefix,System.StringComparison.Ordinal)).All(inherited.Contains);
  var next=path.StartsWith("transform.size.",System.StringComparison.Ordinal)?edit with{Size=allOverridden?null:vector}:path.StartsWith("transform.position.",System.StringComparison.Ordinal)?edit with{Position=allOverridden?null:vector}:edit with{Rotation=allOverridden?null:vector};if(allOverridden)inherited.RemoveWhere(p=>p.StartsWith(prefix,System.StringComparison.Ordinal));
  // The list is sorted ordinally so that the same set always yields the same array order. An empty
  // set is stored as null.
  return next with{Origin=actor,InheritedTransformComponents=inherited.Count==0?null:inherited.Order(System.StringComparer.Ordinal).ToArray()};
 }
 /// <summary>
 /// Returns the expression bound to the path's component; an unknown path falls to the switch
 /// default rather than to Check.
 /// </summary>
 public static CadNumberExpression Binding(CadOperationNumericBindings bindings,string path)=>path switch{"transform.size.x"=>bindings.SizeX,"transform.size.y"=>bindings.SizeY,"transform.size.z"=>bindings.SizeZ,"transform.position.x"=>bindings.PositionX,"transform.position.y"=>bindings.PositionY,"transform.position.z"=>bindings.PositionZ,"transform.rotation.x"=>bindings.RotationX,"transform.rotation.y"=>bindings.RotationY,"transform.rotation.z"=>bindings.RotationZ,_=>throw new InvalidDataException("PARAMETER_INVALID: property path")};
 /// <summary>
 /// Replaces only the binding for the path with a variable named by parameterId and leaves the
 /// other eight untouched.
 /// </summary>
 public static CadOperationNumericBindings Rebind(CadOperationNumericBindings bindings,string path,string parameterId)=>path switch{"transform.size.x"=>bindings with{SizeX=new CadNumberVariable(parameterId)},"transform.size.y"=>bindings with{SizeY=new CadNumberVariable(parameterId)},"transform.size.z"=>bindings with{SizeZ=new CadNumberVariable(parameterId)},"transform.position.x"=>bindings with{PositionX=new CadNumberVariable(parameterId)},"transform.position.y"=>bindings with{PositionY=new CadNumberVariable(parameterId)},"transform.position.z"=>bindings with{PositionZ=new CadNumberVariable(parameterId)},"transform.rotation.x"=>bindings with{RotationX=new CadNumberVariable(parameterId)},"transform.rotation.y"=>bindings with{RotationY=new CadNumberVariable(parameterId)},"transform.rotation.z"=>bindings with{RotationZ=new CadNumberVariable(parameterId)},_=>throw new InvalidDataException("PARAMETER_INVALID: property path")};
 static CadVector3 Vector(CadObject item,string path){Check(path);return path.StartsWith("transform.size.",System.StringComparison.Ordinal)?item.Transform.Size:path.StartsWith("transform.position.",System.StringComparison.Ordinal)?item.Position:item.Transform.RotationDegrees;}
 /// <summary>
 /// Any final letter other than x or y selects Z, which gives the right component only because
 /// every caller has already passed Check.
 /// </summary>
 static double Component(CadVector3 vector,string path)=>path[^1]switch{'x'=>vector.X,'y'=>vector.Y,_=>vector.Z};
 static CadVector3 WithComponent(CadVector3 vector,string path,double value)=>path[^1]switch{'x'=>vector with{X=value},'y'=>vector with{Y=value},_=>vector with{Z=value}};
 static void Check(string path){if(!Paths.Contains(path,System.StringComparer.Ordinal))throw new InvalidDataException("PARAMETER_INVALID: property path");}
}
public static class CadVariableFilletParameters
{
 public const int MaximumStations=16;
 public static void Validate(System.Text.Json.JsonElement parameters)
 {
  // The root must have exactly four properties. Because edges, startFace, positions and radii are
  // all required, no other property can be present. edges must hold exactly one pair of
  // references.
  if(parameters.ValueKind!=System.Text.Json.JsonValueKind.Object||parameters.EnumerateObject().Count()!=4||!parameters.TryGetProperty("edges",out var edges)||edges.ValueKind!=System.Text.Json.JsonValueKind.Array||edges.GetArrayLength()!=1||edges[0].ValueKind!=System.Text.Json.JsonValueKind.Array||edges[0].GetArrayLength()!=2||!parameters.TryGetProperty("startFace",out var start))throw new InvalidDataException("VARIABLE_FILLET_PARAMETERS");
  var a=Reference(edges[0][0]);var b=Reference(edges[0][1]);var s=Reference(start);
  // References are compared as normalized "guid/role" keys, so the two endpoints and the start
  // face must all differ.
  if(a==b||s==a||s==b)throw new InvalidDataException("VARIABLE_FILLET_ENDPOINT_REQUIRED");
  // A missing or non-array positions or radii also reports STATION_LIMIT, as do counts outside
  // 2..16 and arrays of unequal length.
  if(!parameters.TryGetProperty("positions",out var positions)||!parameters.TryGetProperty("radii",out var radii)||positions.ValueKind!=System.Text.Json.JsonValueKind.Array||radii.ValueKind!=System.Text.Json.JsonValueKind.Array||positions.GetArrayLength()<2||positions.GetArrayLength()>MaximumStations||positions.GetArrayLength()!=radii.GetArrayLength())throw new InvalidDataException("VARIABLE_FILLET_STATION_LIMIT");
  // Starting below zero lets the first station pass the strictly-increasing test; it must still
  // equal 0.
  double previous=-1;
  for(var i=0;i<positions.GetArrayLength();i++)
  {
   var t=Number(positions[i]);var radius=Number(radii[i]);
   // Example: [0, 0.4, 1] passes, [0, 0.4, 0.4, 1] fails on the repeated value, and [0.1, 1] fails
   // because the first station is not 0.
   if(t<=previous||t>1||t<0||(i==0&&t!=0)||(i==positions.GetArrayLength()-1&&t!=1))throw new InvalidDataException("VARIABLE_FILLET_STATION_ORDER");
   // Both radius bounds are inclusive.
   if(radius<0.0001||radius>1000)throw new InvalidDataException("VARIABLE_FILLET_RADIUS_RANGE");previous=t;
  }
 }
 static double Number(System.Text.Json.JsonElement value)
 {
  // Requires a JSON number that converts to a finite double.
  if(value.ValueKind!=System.Text.Json.JsonValueKind.Number||!value.TryGetDouble(out var number)||!double.IsFinite(number))throw new InvalidDataException("VARIABLE_FILLET_PARAMETERS");
  return number;
 }
 static string Reference(System.Text.Json.JsonElement value)
 {
  // A reference is an object with exactly two properties. instance must be a non-empty hyphenated
  // GUID, and role must be 1 to 64 characters with no '|' or '/'.
  if(value.ValueKind!=System.Text.Json.JsonValueKind.Object||value.EnumerateObject().Count()!=2||!value.TryGetProperty("instance",out var instance)||instance.ValueKind!=System.Text.Json.JsonValueKind.String||!System.Guid.TryParseExact(instance.GetString(),"D",out var id)||id==System.Guid.Empty||!value.TryGetProperty("role",out var role)||role.ValueKind!=System.Text.Json.JsonValueKind.String||role.GetString() is not{Length:>=1 and <=64}text||text.Contains('|')||text.Contains('/'))throw new InvalidDataException("FACE_REFERENCE_INVALID");
  // Reformatting with "D" gives differently cased GUID spellings the same key, and barring '/'
  // from role leaves only one separator in the key.
  return id.ToString("D")+"/"+text;
 }
}
