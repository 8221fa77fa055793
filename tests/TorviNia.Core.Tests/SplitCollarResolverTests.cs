/*
 * Checks the split-collar range check. A bore diameter of 1 is reported as field.range, but when a
 * text entry of "10" is supplied for the same key the check returns null, so the supplied text is
 * checked in place of the stored value.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Core.Tests;

public class SplitCollarResolverTests
{
    [Fact]
    public void BoreTypedOutOfRange_ReturnsTheRangeCheck()
    {
        var values = SplitCollarTemplateDefinition.CreateDefaults();
        values["bore.nominalDiameter"] = new TemplateNumberValue(1);

        var error = SplitCollarParameterResolver.RangeError(values, "bore.nominalDiameter");

        Assert.Equal("field.range", error);
        Assert.Null(SplitCollarParameterResolver.RangeError(values, "bore.nominalDiameter", new Dictionary<string, string> { ["bore.nominalDiameter"] = "10" }));
    }
}
