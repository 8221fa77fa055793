/*
 * Records that describe a surface program as versioned nodes with named inputs, raw JSON
 * parameters, and an output id.
 */
using System.Text.Json;
namespace Brinelor.Desktop.Cad;
public sealed record DesktopCadBrepSurfaceProgramNode(string Id,string Kind,int Version,IReadOnlyList<string> Inputs,JsonElement Parameters);
public sealed record DesktopCadBrepSurfaceProgramDefinition(int Version,IReadOnlyList<DesktopCadBrepSurfaceProgramNode> Nodes,string Output);
