using System.Text.Json;
using TorviNia.AiServer.Contracts;

namespace TorviNia.AiServer.Contracts.Tests;

public class CadFeaturePlanCompilerTests
{
    // A box_bounds feature whose x bounds are 12 operators deep: its centring translation is nested
    // past 12 operators, so it is evaluated to a number. Width 10 puts the box from 22 to 32 in x.
    [Fact]
    public void DeepBoxBoundsAreCompiledToTheirCentre()
    {
        var low = """{"parameter":"w"}""";
        for (var level = 0; level < 12; level++) low = $$"""{"op":"add","args":[{{low}},1]}""";
        using var plan = JsonDocument.Parse($$$"""
            {"version":"feature-plan-v1",
             "parameters":{"w":{"label":"Width","value":10,"minimum":1,"maximum":100,"unit":"mm","source":"user"}},
             "derived":{},
             "features":[{"id":"body","type":"box_bounds","inputs":[],"params":{"min":[{{{low}}},0,0],"max":[{"op":"add","args":[{{{low}}},10]},20,10]}}],
             "outputs":[{"id":"part","name":"Part","feature":"body"}],
             "checks":[],"constraints":[],"assumptions":[],"omissions":[]}
            """);

        var graph = CadFeaturePlanCompilerV1.Compile(plan.RootElement).Graph;

        var body = graph.GetProperty("operations").EnumerateArray().Single(x => x.GetProperty("id").GetString() == "body");
        Assert.Equal(27, body.GetProperty("params").GetProperty("translation")[0].GetDouble());
    }

    // A polygon's side count reads the box's width, and the box's depth reads the polygon's height:
    // the features refer to each other on different axes, which is no cycle, and the plan compiles.
    [Fact]
    public void FeaturesReferringToEachOtherOnDifferentAxesCompile()
    {
        using var plan = JsonDocument.Parse("""
            {"version":"feature-plan-v1","parameters":{},"derived":{},
             "features":[
              {"id":"a","type":"box","inputs":[],"params":{"width":10,"depth":{"feature":"b","dimension":"z"},"height":10}},
              {"id":"b","type":"regular_polygon_extrude","inputs":[],"params":{"sides":{"op":"mul","args":[6,{"op":"div","args":[{"feature":"a","dimension":"x"},{"feature":"a","dimension":"x"}]}]},"apothem":5,"rotation":0,"height":5,"plane":"XY"}}],
             "outputs":[{"id":"part","name":"Part","feature":"a"}],
             "checks":[],"constraints":[],"assumptions":[],"omissions":[]}
            """);

        var graph = CadFeaturePlanCompilerV1.Compile(plan.RootElement).Graph;

        Assert.Equal(6, graph.GetProperty("operations").EnumerateArray().Single(x => x.GetProperty("id").GetString() == "b").GetProperty("params").GetProperty("points").GetArrayLength());
    }
}
