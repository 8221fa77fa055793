/*
 * Exercises the travel inspector and the printer registry with fixed inputs. GCodeTravelInspector
 * replays G-code against the TINA2S envelope and reports the first move outside it.
 * BelrarenPrinterRegistry turns discovery records or reported model strings into canonical types,
 * sales names and compatibility answers. Every call is static, and the only thing the tests share
 * is the envelope.
 */
using Brinelor.Desktop.Devices;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices.Tests;

public sealed class TravelAndRegistryTests
{
    /// <summary>
    /// Loaded once for all travel cases. The null-forgiving operator is needed because
    /// ForMachineType returns null for models it does not know, as
    /// UnknownModelsHaveNoTravelEnvelope shows.
    /// </summary>
    private static readonly PrinterTravelEnvelope Tina2S = PrinterTravelEnvelope.ForMachineType("TINA2S")!;

    [Fact]
    public void TravelCheckReportsTheFirstMoveOutsideTheEnvelope()
    {
        var violation = GCodeTravelInspector.FindFirstViolation("G28\nG1 X50 Y50\nG1 X120 ; too far\n", Tina2S);

        Assert.NotNull(violation);
        Assert.Equal(3, violation.LineNumber);
        Assert.Equal('X', violation.Axis);
        Assert.Equal(120, violation.Position);
        Assert.Equal("G1 X120 ; too far", violation.Line);
    }

    /// <summary>
    /// Traced cases. Relative X60 twice ends at 120. After X90, G92 X0 puts X20 at 110. Under G20,
    /// X3 is 76.2 mm and X4 is 101.6 mm, so the X limit lies between 90 and 101.6. The arc with
    /// I-45 is centred at X45 and spans X0 to X90, while I-46 reaches X -2.
    /// </summary>
    [Theory]
    [InlineData("G1 X500\n", false)]                       // unhomed axes are not checked
    [InlineData("G28\nG91\nG1 X60\nG1 X60\n", true)]       // relative moves add up
    [InlineData("G28\nG1 X90\nG92 X0\nG1 X20\n", true)]    // G92 shifts the coordinates
    [InlineData("G28\nG20\nG1 X3\n", false)]               // inches: 76.2 mm
    [InlineData("G28\nG20\nG1 X4\n", true)]                // inches: 101.6 mm
    [InlineData("G28\nG1 X90 Y50\nG2 X90 Y50 I-45 J0\n", false)] // full circle inside
    [InlineData("G28\nG1 X90 Y50\nG2 X90 Y50 I-46 J0\n", true)]  // full circle reaches X -2
    [InlineData("G28\nG1 Z-1\n", true)]
    public void TravelCheckFollowsMachineState(string gcode, bool violates)
        => Assert.Equal(violates, GCodeTravelInspector.FindFirstViolation(gcode, Tina2S) is not null);

    [Fact]
    public void UnknownModelsHaveNoTravelEnvelope()
        => Assert.Null(PrinterTravelEnvelope.ForMachineType("SomeOtherPrinter"));

    /// <summary>
    /// IsKnown is false only when nothing matched, and the reported type is then kept verbatim. A
    /// lower-case code such as tp17 still matches. A recognisable name such as TINA2SV3 supplies
    /// the model when the type does not.
    /// </summary>
    [Theory]
    [InlineData("Weedo3D Tina2", "X", "TINA2", true)]
    [InlineData("printer", "tp17", "TINA2S", true)]
    [InlineData("printer", "TP10", "hephi3", true)]
    [InlineData("printer", "Mystery 9", "Mystery 9", false)]
    [InlineData("TINA2SV3", "X", "TINA2S", true)]
    public void RegistryResolvesDiscoveredIdentity(string name, string machineType, string canonical, bool known)
    {
        var identity = BelrarenPrinterRegistry.Resolve(new BelrarenDiscoveryRecord("127.0.0.1", name, machineType, "ID1", "1"));

        Assert.Equal(canonical, identity.CanonicalMachineType);
        Assert.Equal(known, identity.IsKnown);
    }

    [Theory]
    [InlineData("TINA2SV14", null, "TINA2S V14")]
    [InlineData("25JPV3", null, "TINA2S")]
    [InlineData("TP99", null, "未知型号")]
    [InlineData("Custom Box", null, "Custom Box")]
    public void RegistryShowsSalesNamesAndHidesInternalCodes(string machineType, string? displayName, string expected)
        => Assert.Equal(expected, BelrarenPrinterRegistry.ResolveSalesModelName(machineType, displayName));

    [Fact]
    public void RegistryAcceptsReportedModelsSharingABroadcastCode()
    {
        // TP17 is shared by several models. A later report is accepted only if it is one of them,
        // so TINA2C passes and TINA3 fails. The confirmed type is normalised from the spaced,
        // lower-case text.
        var discovered = BelrarenPrinterRegistry.Resolve(new BelrarenDiscoveryRecord("127.0.0.1", "TINA2S", "TP17", "ID1", "1"));

        Assert.True(BelrarenPrinterRegistry.IsReportedModelCompatible(discovered, "TINA2C"));
        Assert.False(BelrarenPrinterRegistry.IsReportedModelCompatible(discovered, "TINA3"));
        Assert.Equal("TINA2C", BelrarenPrinterRegistry.ResolveConfirmedMachineType(discovered, "tina 2c"));
    }
}
