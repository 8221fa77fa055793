/*
 * Identifies a profile pack and its directories; Cura profiles and machine registry may be null.
 */
namespace Brinelor.Desktop.Slicing;

public sealed record SlicerProfilePack(
    string ProfilePackId,
    string DisplayName,
    string RootDirectory,
    string? CuraProfilesDirectory,
    string OrcaProfilesDirectory,
    string? MachineRegistryPath);
