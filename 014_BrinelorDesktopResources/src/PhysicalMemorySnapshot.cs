namespace Brinelor.Desktop.Resources;

/// <summary>Installed and available physical memory with the pressure level at the moment read.</summary>
public sealed record PhysicalMemorySnapshot(
    long InstalledPhysicalBytes,
    long AvailablePhysicalBytes,
    MemoryPressureLevel MemoryPressure,
    bool UsesVirtualMemoryAdmission);
