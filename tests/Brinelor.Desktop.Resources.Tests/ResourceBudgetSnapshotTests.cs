/*
 * Shows that ResourceBudgetSnapshot keeps its pressure flag and pressure level consistent. Setting
 * the flag yields Elevated, a Critical level reads as under pressure, and 8 GiB free of 16 GiB is
 * neither.
 */
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.Resources.Tests;

public class ResourceBudgetSnapshotTests
{
    [Fact]
    public void PressureFlagMapsToElevatedAndAnyLevelAboveNormalReadsAsPressure()
    {
        var flagged = new ResourceBudgetSnapshot(16L << 30, 1L << 30, 0) { IsUnderPressure = true };
        Assert.Equal(MemoryPressureLevel.Elevated, flagged.MemoryPressure);

        var critical = new ResourceBudgetSnapshot(16L << 30, 1L << 20, 0) { MemoryPressure = MemoryPressureLevel.Critical };
        Assert.True(critical.IsUnderPressure);
        Assert.False(new ResourceBudgetSnapshot(16L << 30, 8L << 30, 0).IsUnderPressure);
    }
}
