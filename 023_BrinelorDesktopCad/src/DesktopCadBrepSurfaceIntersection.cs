/*
 * Builds a fixed five-node program in which a curved bezier face is intersected with a flat one,
 * split, and thickened by 1 mm. The program is checked against the graph budget and returned as
 * JSON.
 */
using System.Text.Json;
using TorviNia.Core.Procedural;
namespace Brinelor.Desktop.Cad;
public static class DesktopCadBrepSurfaceIntersection {
  static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
  public static string Create(Guid project,Guid item){
    // The grid spans 0..20 in x and y; z rises 4 on the last row and 3 on the last column, so the
    // far corner sits at 7.
    double[][][] surface=[..Enumerable.Range(0,3).Select(i=>Enumerable.Range(0,3).Select(j=>new [] {10.0*i,10.0*j,(i==2?4.0:0)+(j==2?3.0:0)}).ToArray())];
    // The flat cutter at z=2 spans -5..25 and overhangs the surface on every side.
    double[][][] cutter=[..Enumerable.Range(0,2).Select(i=>Enumerable.Range(0,2).Select(j=>new [] {-5.0+30*i,-5.0+30*j,2.0}).ToArray())];
    // Each node gets a fresh Guid, so two calls never produce identical JSON.
    CadBrepNode Node(string id,string kind,string [] inputs,object parameters)=>new(id,Guid.NewGuid(),kind,1,inputs,JsonSerializer.SerializeToElement(parameters,Json));
    CadBrepNode[] nodes=[Node("surface","bezierFace",[],new{controlGrid=surface}),Node("cutter","bezierFace",[],new{controlGrid=cutter}),Node("intersection","intersectFaces",["surface","cutter"],new{}),Node("trimmed","splitFace",["surface","intersection"],new{u=.1,v=.1}),Node("thick","thicken",["trimmed"],new{offsetMillimetres=1.0})];
    var program=new CadBrepProgram(1,project,item,0,1e-6,nodes,"thick");DesktopCadBrepGraphBudget.Validate(program);return JsonSerializer.Serialize(program,Json);}
}
