using TorviNia.Core.Models;
using System.Collections.Generic;

namespace TorviNia.Rendering.Importing;

/// <summary>
/// Výsledek importu GLB do interního grafu.
/// </summary>
public sealed record GlbCadImportResult(
    CadDocument Document,
    int MeshCount,
    int MaterialCount,
    int TextureCount,
    IReadOnlyList<string> Warnings);
