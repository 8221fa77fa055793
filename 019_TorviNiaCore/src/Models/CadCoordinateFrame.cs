using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using TorviNia.Core.Layout;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Models;

/// <summary>
/// Older frames stay listed so that stored documents can still be read.
/// </summary>
public enum CadCoordinateFrame
{
    UnspecifiedLegacyV1,
    LegacyPositiveXYV1,
    CenteredBuildPlateV1
}
