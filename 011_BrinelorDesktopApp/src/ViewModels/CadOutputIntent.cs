namespace Brinelor.Desktop.App.ViewModels;

/// <summary>What a CAD output run is for: an export format, sending to slicing, saving the original
/// mesh, printing one item, the assembly's output or the platform's.</summary>
public enum CadOutputIntent
{
    None,
    ExportStl,
    ExportObj,
    ExportGlb,
    Export3mf,
    SendToSlice,
    SaveOriginalMesh,
    PrintThisItem,
    AssemblyOutput,
    PlatformOutput
}
