/*
 * Edits datum plane nodes in a serialized B-rep program, and moves constrained sketches onto or
 * off a datum without changing their world placement. Each edit starts in Read, which deserializes
 * the program and checks the graph budget, and ends in Finish, which checks the budget again and
 * raises the revision by one. Paths that find nothing to change return the source text untouched,
 * so its revision stays the same.
 */
using System.Text.Json;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public static class DesktopCadBrepDatums
{
    static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);

    public static string Add(string source,CadDatumPlaneDefinition definition)
    {
        definition.Validate();
        var program=Read(source);
        // Starts at datum-1 and steps upward until an id is free: with datum-1 and datum-2
        // present, the id becomes datum-3.
        var id="datum-1";for(var index=2;program.Nodes.Any(node=>node.Id==id);index++)id="datum-"+index;
        // A datum has no inputs and stores its definition as parameters; the new node goes at the
        // front of the node list.
        var node=new CadBrepNode(id,Guid.NewGuid(),"datumPlane",1,[],JsonSerializer.SerializeToElement(definition,Json));
        return Finish(program with{Nodes=[node,..program.Nodes]});
    }

    public static string Change(string source,string node,CadDatumPlaneDefinition definition)
    {
        definition.Validate();var program=Read(source);var current=Find(program,node);
        var parameters=JsonSerializer.SerializeToElement(definition,Json);
        // Equal parameters return the original source, so the revision is not raised.
        if(JsonElement.DeepEquals(current.Parameters,parameters))return source;
        return Finish(program with{Nodes=[.. program.Nodes.Select(n=>n.Id==node?n with{Parameters=parameters}:n)]});
    }

    /// Binds a connected workplane while preserving the sketch's current world placement.
    public static string BindPreservingWorld(string source,string sketchNode,string datumNode)
    {
        var program=Read(source);var datum=Find(program,datumNode);
        var sketch=program.Nodes.SingleOrDefault(n=>n.Id==sketchNode&&n.Kind=="constrainedSketch")??throw new InvalidDataException("SKETCH_NOT_LISTED");
        // A version 2 sketch whose only input is this datum is already bound.
        if(sketch.Version==2&&sketch.Inputs.SequenceEqual([datumNode]))return source;
        // Resolves the sketch's current world placement first, then expresses it relative to the
        // target datum, so the sketch does not move.
        var world=CadDatumSketchResolver.Read(sketch,program.Nodes);var local=CadDatumPlaneDefinition.Read(datum.Parameters).LocalizeSketch(world);
        return Finish(program with{Nodes=[.. program.Nodes.Select(n=>n.Id==sketchNode?n with{Version=2,Inputs=[datumNode],Parameters=JsonSerializer.SerializeToElement(local,Json)}:n)]});
    }

    /// Removes a datum binding while preserving the sketch's current world placement.
    public static string UnbindPreservingWorld(string source,string sketchNode)
    {
        var program=Read(source);var sketch=program.Nodes.SingleOrDefault(n=>n.Id==sketchNode&&n.Kind=="constrainedSketch")??throw new InvalidDataException("SKETCH_NOT_LISTED");
        // Version 1 sketches have no datum input, so there is nothing to unbind.
        if(sketch.Version==1)return source;
        var world=CadDatumSketchResolver.Read(sketch,program.Nodes);
        // The resolved world placement replaces the local one, and the input list is cleared.
        return Finish(program with{Nodes=[.. program.Nodes.Select(n=>n.Id==sketchNode?n with{Version=1,Inputs=[],Parameters=JsonSerializer.SerializeToElement(world,Json)}:n)]});
    }

    /// <summary>
    /// Matches on both id and the datumPlane kind, and throws when nothing matches.
    /// </summary>
    static CadBrepNode Find(CadBrepProgram program,string node)=>program.Nodes.SingleOrDefault(n=>n.Id==node&&n.Kind=="datumPlane")??throw new InvalidDataException("DATUM_NOT_LISTED");
    static CadBrepProgram Read(string source)
    {var program=JsonSerializer.Deserialize<CadBrepProgram>(source,Json)??throw new InvalidDataException("BREP_SOURCE_EMPTY");DesktopCadBrepGraphBudget.Validate(program);return program;}
    static string Finish(CadBrepProgram program)
    {
        // The budget is checked before the revision is raised, and checked throws on overflow.
        DesktopCadBrepGraphBudget.Validate(program);return JsonSerializer.Serialize(program with{Revision=checked(program.Revision+1)},Json);
    }
}
