/*
 * Generates a blank storage label, with an empty title, a text-only layout and no pattern, through
 * a boolean kernel whose two operations both throw, so the tests fail if the plate calls either of
 * them. The single output is the label member in the flat-panel pose with the requested result
 * version. The measurements tie the use height and the printed height to the plate thickness, and
 * the printed width to the use width.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.StorageLabel;

namespace TorviNia.Geometry.Templates.Tests;

public class StorageLabelGeneratorTests
{
    [Fact]
    public void BlankPlateLabelBuildsOneFlatPanelMemberWithUseEnvelope()
    {
        // Without text, pattern or border the plate is one prism: the kernel must stay unused.
        var kernel = new DeskPlateBooleanKernel(
            (_, _) => throw new InvalidOperationException("boolean"), (_, _, _) => throw new InvalidOperationException("boolean"));
        var values = StorageLabelTemplateDefinition.CreateDefaults();
        values["title"] = new TemplateTextValue("");
        values["layout"] = new TemplateEnumValue("textOnly");
        values["pattern"] = new TemplateEnumValue("none");
        var id = Guid.NewGuid();
        // The input carries the values, empty text outlines and vector regions, the item id and
        // name for role label, the origin and result version 3.
        var instance = new StorageLabelGenerator(kernel).Generate(new(Guid.NewGuid(), values,
            new Dictionary<string, TemplateTextOutline>(), new Dictionary<string, TemplateVectorRegion>(),
            new Dictionary<string, Guid> { ["label"] = id }, new Dictionary<string, string> { ["label"] = "label" },
            CadVector3.Zero, "suite", 3));
        var output = Assert.Single(instance.Outputs);
        Assert.Equal(("label", id, "flat-panel"), (output.Role, output.ItemId, output.PrintPose));
        Assert.Equal(3, instance.ResultVersion);
        // For the flat blank plate, the use envelope's Y extent equals the plate thickness.
        Assert.Equal(instance.Measurements["plate.t"], instance.Measurements["use.y"], 6);
        // The blank-label note is matched on its literal wording.
        Assert.Contains(instance.Notes, n => n.Contains("空白标签"));
    }

    [Fact]
    public void EachMemberIsMeasuredInItsPrintPose()
    {
        var kernel = new DeskPlateBooleanKernel(
            (_, _) => throw new InvalidOperationException("boolean"), (_, _, _) => throw new InvalidOperationException("boolean"));
        var values = StorageLabelTemplateDefinition.CreateDefaults();
        values["title"] = new TemplateTextValue("");
        values["layout"] = new TemplateEnumValue("textOnly");
        values["pattern"] = new TemplateEnumValue("none");
        var instance = new StorageLabelGenerator(kernel).Generate(new(Guid.NewGuid(), values,
            new Dictionary<string, TemplateTextOutline>(), new Dictionary<string, TemplateVectorRegion>(),
            new Dictionary<string, Guid> { ["label"] = Guid.NewGuid() }, new Dictionary<string, string> { ["label"] = "label" },
            CadVector3.Zero, "suite", 1));

        // The flat panel lies on its back: its print height is the plate thickness.
        Assert.Equal(instance.Measurements["plate.t"], instance.Measurements["label.z"], 6);
        Assert.Equal(instance.Measurements["use.x"], instance.Measurements["label.x"], 6);
    }
}
