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
    CenteredBuildPlateV1,
    // Frames part 023 reads that have no older name: origin of an imported reference, and the
    // Y-up / Z-up frames of scanned (Reality Mapper) and Windows 3D content.
    ImportedReferenceOrigin,
    RealityMapperYUp,
    WindowsZUp
}
