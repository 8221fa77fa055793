/*
 * Removes one mode field from the F10-A preset and checks that evaluation reports an issue naming
 * that parameter and produces no geometry.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Core.Tests;

public class CableOrganizerEvaluateTests
{
    [Theory]
    [InlineData("dmode")]
    [InlineData("mount")]
    public void MissingModeFieldIsReportedWithoutGeometry(string id)
    {
        var values = CableOrganizerTemplateDefinition.CreatePreset("F10-A");
        values.Remove(id);

        var model = CableOrganizerParameterResolver.Evaluate(values);

        Assert.False(model.HasGeometry);
        Assert.Contains(model.Issues, i => i.ParameterId == id);
    }
}
