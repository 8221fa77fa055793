using TorviNia.Core.Templates;

namespace TorviNia.Core.Tests;

public class BagClipPathTests
{
    // The slider presses the bag from pose 24 on and first meets the detent bump at pose 41.
    [Fact]
    public void SliderPathKeepsBagPressesFromBeforeTheDetentHit()
    {
        var values = BagClipTemplateDefinition.CreatePreset("F16-B");
        values["l.hb"] = new TemplateNumberValue(0.5);

        var path = BagClipParameterResolver.Evaluate(values).Path;

        Assert.Contains(path.Press, p => p.Progress < path.Hits.Min(h => h.Progress));
    }
}
