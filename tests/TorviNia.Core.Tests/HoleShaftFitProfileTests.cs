/*
 * Parses a fit profile from JSON whose trial result carries an explicit null grade, and checks
 * that the profile still loads, keeps its one grade entry and reads the result's grade as null.
 */
using System.Text.Json;
using TorviNia.Core.Templates.Engineering;

namespace TorviNia.Core.Tests;

public class HoleShaftFitProfileTests
{
    [Fact]
    public void TrialResultWithoutAGradeIsReadWithNoGrade()
    {
        using var json = JsonDocument.Parse("""{"id":"p1","ver":1,"grades":[{"no":1,"mark":"A","sem":"dia","val":0.1}],"result":{"st":"ok","grade":null}}""");

        var profile = HoleShaftFitProfile.FromJson(json.RootElement);

        Assert.NotNull(profile);
        Assert.Null(profile.Result!.Grade);
        Assert.Single(profile.Grades);
    }
}
