namespace Brinelor.Desktop.Resources;

/// <summary>Reads the system's physical memory, the same probe the shared resource budget uses.</summary>
public static class PhysicalMemoryBudget
{
    public static PhysicalMemorySnapshot Read()
    {
        var snapshot = ResourceBudget.Shared.ReadSnapshot();
        return new PhysicalMemorySnapshot(
            snapshot.InstalledBytes,
            snapshot.AvailablePhysicalBytes,
            snapshot.MemoryPressure,
            snapshot.UsesVirtualMemoryAdmission);
    }
}
