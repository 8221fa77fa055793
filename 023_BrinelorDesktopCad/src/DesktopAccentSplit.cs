using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// A model split into its main part and its accent part.
/// </summary>
public sealed record DesktopAccentSplit(CadMeshData Main, CadMeshData Accent);
