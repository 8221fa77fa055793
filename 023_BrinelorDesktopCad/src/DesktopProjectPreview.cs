using TorviNia.Core;
using TorviNia.Core.Models;
using System.Security.Cryptography;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Preview metadata for a desktop .cad project.
/// </summary>
public sealed record DesktopProjectPreviewSummary(
    int Version,
    string Name,
    int ObjectCount,
    string ModelHash,
    CadVector3? Minimum,
    CadVector3? Maximum,
    int Width,
    int Height);

/// <summary>
/// Preview PNG bytes plus their summary.
/// </summary>
public sealed record DesktopProjectPreviewData(
    DesktopProjectPreviewSummary Summary,
    byte[]? Png = null);
