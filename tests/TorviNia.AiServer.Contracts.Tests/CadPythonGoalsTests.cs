/*
 * Checks that CadPythonGoals reads the overall height stated in a request and compares it with the
 * Z extent of the built parts' bounding boxes. It also checks that the assessment stays unverified
 * when no goal context is given.
 */
using System.Text.Json;
using TorviNia.AiServer.Contracts;

namespace TorviNia.AiServer.Contracts.Tests;

public class CadPythonGoalsTests
{
    [Theory]
    [InlineData(20.01, "supported")]
    [InlineData(25, "violated")]
    public void OverallHeightStatedInTheRequestIsCheckedAgainstTheBuiltParts(double top, string expected)
    {
        // The request text asks for a box with an overall height of 20 mm. The parameter list and
        // source play no part in the height check.
        var context = CadPythonGoalContext.FromMessage("generate", "做一个盒子，总高20mm", null, null);
        var source = new CadPythonSource("result = box()", [new CadPythonParameter("width", "宽度", "mm", 30, 1, 100)]);
        // Part a spans z 0..10 and part b spans z 5..top, so the combined height is top − 0. At
        // 20.01 it is accepted as 20 mm, and at 25 it is violated.
        using var manifest = JsonDocument.Parse($$"""
            {"parts":[{"part_id":"a","bounds_mm":[[0,0,0],[30,30,10]]},{"part_id":"b","bounds_mm":[[0,0,5],[10,10,{{top}}]]}]}
            """);

        var assessment = CadPythonGoals.Evaluate(source, manifest.RootElement, context);

        Assert.Equal(expected, assessment.State);
        Assert.Equal("extent_z", Assert.Single(assessment.Results).Key);
    }

    [Fact]
    public void WithoutAGoalContextTheResultIsUnverified()
    {
        using var manifest = JsonDocument.Parse("""{"parts":[]}""");
        // Without a context there is no stated goal to check against, so the state is
        // "unverified".
        var assessment = CadPythonGoals.Evaluate(new CadPythonSource("x", []), manifest.RootElement);
        Assert.Equal("unverified", assessment.State);
    }
}
