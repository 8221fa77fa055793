/*
 * Edits the ordered section inputs of a sketchLoft node inside a JSON program text and returns new
 * text. Each entry point first parses the text with typed validation, then edits a mutable JSON
 * tree. Finish bumps the revision and validates the result again. RemoveSection filters the
 * current list and hands it to ChangeSections, which enforces the section limits. InsertCopy
 * clones an existing section with fresh identities and solves it at a new origin. It then places
 * the clone before the loft node and splices its id into the inputs.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;
namespace Brinelor.Desktop.Cad;
#pragma warning disable CA1031,CA2007,CA1860,CA1867,CA1860,CA1867
/// <summary>
/// Source is the updated program text and Section is the id given to the inserted copy.
/// </summary>
public sealed record DesktopCadBrepLoftInsertion(string Source,string Section);
public static class DesktopCadBrepLoftSections
{static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 /// <summary>
 /// The list must hold 2 to 8 names that are distinct under ordinal comparison. An identical
 /// ordered list returns the input text unchanged, with no revision bump.
 /// </summary>
 public static string ChangeSections(string source,string loft,IReadOnlyList<string> sections,CancellationToken cancellationToken=default){cancellationToken.ThrowIfCancellationRequested();var root=Parse(source);var node=FindLoft(root,loft);if(sections is not {Count:>=2 and <=8}||sections.Distinct(StringComparer.Ordinal).Count()!=sections.Count)throw new InvalidDataException("LOFT_SECTION_LIMIT");if(node["inputs"].AsArray().Select(n=>n.GetValue<string>()).SequenceEqual(sections))return source;node["inputs"]=Names(sections);return Finish(root);}
 /// <summary>
 /// A loft with two sections cannot lose one, because the one remaining name fails the two-section
 /// minimum in ChangeSections.
 /// </summary>
 public static string RemoveSection(string source,string loft,string section,CancellationToken cancellationToken=default){cancellationToken.ThrowIfCancellationRequested();var current=FindLoft(Parse(source),loft)["inputs"].AsArray().Select(n=>n.GetValue<string>()).ToArray();if(!current.Contains(section,StringComparer.Ordinal))throw new InvalidDataException("LOFT_SECTION_NOT_LISTED");return ChangeSections(source,loft,current.Where(n=>n!=section).ToArray(),cancellationToken);}
 /// <summary>
 /// Segment ids are remapped to new Guids, and constraints follow the same map (a null segment
 /// stays null). The new id is the lowest free "section-N": if section-1 and section-2 exist, the
 /// copy becomes section-3.
 /// </summary>
 public static DesktopCadBrepLoftInsertion InsertCopy(string source,string loft,string section,int position,IReadOnlyList<double> origin,CancellationToken cancellationToken=default){cancellationToken.ThrowIfCancellationRequested();var root=Parse(source);var node=FindLoft(root,loft);var inputs=node["inputs"].AsArray().Select(n=>n.GetValue<string>()).ToList();if(!inputs.Contains(section,StringComparer.Ordinal))throw new InvalidDataException("LOFT_SECTION_NOT_LISTED");if(inputs.Count>=8||position<0||position>inputs.Count)throw new InvalidDataException("LOFT_SECTION_LIMIT");var nodes=root["nodes"].AsArray();var source2=nodes.OfType<JsonObject>().Single(n=>n["id"].GetValue<string>()==section);var definition=CadConstrainedSketchDefinition.Read(JsonSerializer.SerializeToElement(source2["parameters"],Json));var map=definition.Segments.ToDictionary(s=>s.Id,_=>Guid.NewGuid());var next=definition with{Origin=origin,Segments=definition.Segments.Select(s=>s with{Id=map[s.Id]}).ToArray(),Constraints=definition.Constraints.Select(c=>c with{Id=Guid.NewGuid(),Segment=c.Segment is {} id?map[id]:null}).ToArray()};next=CadConstrainedSketchSolver.Solve(next,cancellationToken:cancellationToken).Definition;var existing=nodes.OfType<JsonObject>().Select(n=>n["id"].GetValue<string>()).ToHashSet(StringComparer.Ordinal);var suffix=1;while(existing.Contains("section-"+suffix))suffix++;var id="section-"+suffix;var copy=source2.DeepClone().AsObject();copy["id"]=id;copy["instance"]=Guid.NewGuid();copy["parameters"]=JsonSerializer.SerializeToNode(next,Json);nodes.Insert(nodes.IndexOf(node),copy);inputs.Insert(position,id);node["inputs"]=Names(inputs);cancellationToken.ThrowIfCancellationRequested();return new(Finish(root),id);}
 static JsonArray Names(IEnumerable<string> names)=>new(names.Select(n=>JsonValue.Create(n) as JsonNode).ToArray());
 /// <summary>
 /// SingleOrDefault throws InvalidOperationException if several nodes match. No match gives
 /// LOFT_NOT_LISTED.
 /// </summary>
 static JsonObject FindLoft(JsonObject root,string loft)=>root["nodes"].AsArray().OfType<JsonObject>().SingleOrDefault(n=>n["id"].GetValue<string>()==loft&&n["kind"].GetValue<string>()=="sketchLoft")?? throw new InvalidDataException("LOFT_NOT_LISTED");
 static JsonObject Parse(string source){(JsonSerializer.Deserialize<CadBrepProgram>(source,Json)?? throw new InvalidDataException("BREP_SOURCE_EMPTY")).Validate();return JsonNode.Parse(source)!.AsObject();}
 /// <summary>
 /// Checked addition makes a revision overflow throw. Parsing the output again means invalid edited
 /// text is never returned.
 /// </summary>
 static string Finish(JsonObject root){root["revision"]=checked(root["revision"].GetValue<long>()+1L);var text=root.ToJsonString(Json);Parse(text);return text;}
}
#pragma warning restore
