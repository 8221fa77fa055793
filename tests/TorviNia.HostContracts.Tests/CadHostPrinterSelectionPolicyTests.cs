/*
 * Checks how CreateChoices folds host printers into one choice per profile. Printers fall into one
 * group when their trimmed names match without regard to case and their build volumes differ by
 * only a hair. The printer whose id exactly equals the selection stands for its group, and
 * otherwise the group's first printer in list order does.
 */
using TorviNia.Core.Printing;
using TorviNia.HostContracts;

namespace TorviNia.HostContracts.Tests;

public class CadHostPrinterSelectionPolicyTests
{
    /// <summary>
    /// a and b form one group: their names differ only in case and spaces, and their widths by
    /// 0.0004. c shares the name X1, but its width of 300 puts it in a group of its own.
    /// </summary>
    private static readonly CadHostPrinter[] Printers =
    [
        new("a", "X1 ", new BuildVolume(256, 256, 256)),
        new("b", " x1", new BuildVolume(256.0004, 256, 256)),
        new("c", "X1", new BuildVolume(300, 256, 256)),
        new("d", "P1", new BuildVolume(256, 256, 256)),
    ];

    [Fact]
    public void OneChoicePerProfileInListOrderWithTheSelectedPrinterRepresentingItsGroup()
    {
        var choices = CadHostPrinterSelectionPolicy.CreateChoices(Printers, "b");

        Assert.Equal(["b", "c", "d"], choices.Select(c => c.Printer.Id));
        // Each label is the representative's trimmed name, so selecting b shows "x1" where a would
        // have shown "X1".
        Assert.Equal(["x1", "X1", "P1"], choices.Select(c => c.DisplayLabel));
        // Only b's own choice is selected, even though b stands for a's group as well.
        Assert.Equal([true, false, false], choices.Select(c => c.IsSelected));
    }

    /// <summary>
    /// Id matching is exact: "B" differs from "b" only in case, yet selects nothing, just like
    /// null, blank or unknown ids.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData(" ")]
    [InlineData("B")]
    [InlineData("missing")]
    public void WithoutAMatchingSelectionTheFirstPrinterRepresentsEachGroup(string? selected)
    {
        var choices = CadHostPrinterSelectionPolicy.CreateChoices(Printers, selected);

        Assert.Equal(["a", "c", "d"], choices.Select(c => c.Printer.Id));
        Assert.All(choices, c => Assert.False(c.IsSelected));
    }
}
