/*
 * Records an installation's profile pack id and Cura and Orca versions with a UTC capture time;
 * CuraVersion stays null when the installation has no Cura runtime.
 */
namespace Brinelor.Desktop.Slicing;

public sealed record SlicingEnvironmentSnapshot(
    LocalSlicerInstallation Installation,
    string ProfilePackId,
    string? CuraVersion,
    string OrcaVersion,
    DateTimeOffset CapturedAtUtc)
{
    public static SlicingEnvironmentSnapshot Capture(LocalSlicerInstallation installation)
        => new(
            installation,
            installation.ProfilePack.ProfilePackId,
            installation.CuraRuntime?.Version,
            installation.OrcaRuntime.Version,
            DateTimeOffset.UtcNow);
}
