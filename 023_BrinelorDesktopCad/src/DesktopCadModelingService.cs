using System;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Result of a boolean shape operation, carrying the mesh together with its placement and
/// complexity rating.
/// </summary>
public sealed record DesktopCadBooleanResult(
    string Name,
    CadTransform Transform,
    CadMeshData MeshData,
    CadBooleanComplexityAssessment Complexity);

/// <summary>
/// Pairs a device-local design item identity with its current renderable mesh.
/// </summary>
public sealed record DesktopDesignItemMesh(
    Guid ItemId,
    string Name,
    CadMeshData Mesh,
    CadPartPurpose Purpose);
