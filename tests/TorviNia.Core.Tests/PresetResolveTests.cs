/*
 * Runs template presets through their parameter resolvers and checks the results. A lidded-box
 * preset must resolve, and a storage-box edit must raise a lock issue that no offered fix targets.
 * Member envelopes must sit where the members lie in the assembly, and a light-hook preset must
 * evaluate without issues and report a measured envelope.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Core.Tests;

public class PresetResolveTests
{
    [Fact]
    public void LiddedBoxF08A_Resolves()
    {
        var resolution = LiddedBoxParameterResolver.Resolve(LiddedBoxTemplateDefinition.CreatePreset("F08-A"));

        // The first issue's message is the assertion message, so a failing preset reports why;
        // when there are no issues it is null.
        Assert.True(resolution.IsValid, resolution.Issues.FirstOrDefault()?.Message);
    }

    // Wo 30 leaves an inner width of 25.2, and five 6 mm dividers of six unlocked strips fill it.
    [Fact]
    public void StorageBoxStripsFilledByDividersAloneOfferNoUnlock()
    {
        var values = StorageBoxTemplateDefinition.CreatePreset("F05-B");
        values[StorageBoxTemplateDefinition.LockParameter(1)] = new TemplateBooleanValue(false);
        values["Wo"] = new TemplateNumberValue(30);
        values["n4"] = new TemplateIntegerValue(6);
        values["td"] = new TemplateNumberValue(6);

        var model = StorageBoxParameterResolver.Evaluate(values);

        Assert.Equal("C-LOCK-NOREM", Assert.Single(model.Issues).Code);
        // Fixes receives the same values and evaluated model, and none of its proposals may carry
        // the C-LOCK-NOREM code.
        Assert.DoesNotContain(StorageBoxParameterResolver.Fixes(values, model), f => f.IssueCode == "C-LOCK-NOREM");
    }

    // The generators compare each built member with its envelope where it sits in the assembly.
    [Fact]
    public void MemberEnvelopes_LieWhereTheMembersSitInTheAssembly()
    {
        var soapDish = SoapDishParameterResolver.Evaluate(SoapDishTemplateDefinition.CreatePreset("F13-B"));
        var headphoneStand = HeadphoneStandParameterResolver.Evaluate(HeadphoneStandTemplateDefinition.CreatePreset("F12-B"));

        Assert.Equal(soapDish.Zs, soapDish.MemberEnvelopes["soapSupport"].Z0, 6);
        Assert.Equal(headphoneStand.Clamp!.PadTop, headphoneStand.MemberEnvelopes["pressurePad"].Z1, 6);
    }

    [Fact]
    public void LightHookF17A_CordPassesOverTheHookTipAndTheEnvelopeIsMeasured()
    {
        var model = LightHookParameterResolver.Evaluate(LightHookTemplateDefinition.CreatePreset("F17-A"));

        Assert.Empty(model.Issues);
        // Envelope is nullable and the ! asserts that it is set; its Size must equal the
        // EnvelopeSize reported alongside it.
        Assert.Equal(model.Envelope!.Size, model.EnvelopeSize);
    }
}
