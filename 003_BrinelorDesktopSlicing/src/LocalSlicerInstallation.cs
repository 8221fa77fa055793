/*
 * Groups a bundle's slicer runtimes and profile pack and exposes their paths. Orca paths are read
 * straight through, while the Cura engine, Cura profiles and machine registry paths throw
 * InvalidOperationException when the bundle lacks them.
 */
namespace Brinelor.Desktop.Slicing;

public sealed record LocalSlicerInstallation(
    string BundleRootDirectory,
    SlicerRuntimeDescriptor? CuraRuntime,
    SlicerRuntimeDescriptor OrcaRuntime,
    SlicerProfilePack ProfilePack)
{
    /// <summary>
    /// A missing Cura runtime fails here at read time instead of yielding a null path.
    /// </summary>
    public string CuraEnginePath => CuraRuntime?.ExecutablePath
        ?? throw new InvalidOperationException("当前产品安装不包含 CuraEngine。");

    public string OrcaSlicerPath => OrcaRuntime.ExecutablePath;

    public string CuraProfilesDirectory => ProfilePack.CuraProfilesDirectory
        ?? throw new InvalidOperationException("当前产品 Profile Pack 不包含 Cura 配置。");

    public string OrcaProfilesDirectory => ProfilePack.OrcaProfilesDirectory;

    public string MachineRegistryPath => ProfilePack.MachineRegistryPath
        ?? throw new InvalidOperationException("当前产品 Profile Pack 不包含 Belraren machine.xml。");
}
