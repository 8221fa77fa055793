using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PatternCoaster;

namespace TorviNia.Geometry.Templates.Tests;

public class PatternCoasterEvaluatorTests
{
    [Fact]
    public void CupPositionOutOfRangeStillBuildsTheCoaster()
    {
        // A cup field is a reference field: its range error is kept, but only the cup check is left out.
        var values = PatternCoasterTemplateDefinition.CreateDefaults();
        values["cu.x"] = new TemplateNumberValue(1000);

        var model = PatternCoasterEvaluator.Evaluate(new PatternCoasterInputs(values));

        Assert.Contains(model.Issues, i => i.Proto == "range" && i.Level == "error");
        Assert.True(model.Drawable);
    }
}
