/*
 * Record carrying one part produced by a CAD part-set template: its role, item id, name, mesh,
 * print-frame pose and mesh fingerprint, plus optional revision, geometry and accent data that
 * System.Text.Json leaves out when null.
 */
using TorviNia.Core.Models;
using System.Numerics;
using System.Buffers.Binary;
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Templates;

public sealed record CadPartSetTemplateOutput(
    string Role,
    Guid ItemId,
    string Name,
    CadMeshData Mesh,
    CadRigidPose PrintFrame,
    string MeshFingerprint)
{
    /// <summary>
    /// Unlike the optional members below, this has no ignore condition, so a null value is still
    /// written to JSON.
    /// </summary>
    public string? PrintPose { get; init; }
    /// <summary>
    /// Null means the key is absent from the output, not written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Revision { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GeometryFingerprint { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>? AccentTriangles { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<TemplateAccentPlane>? AccentPlanes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? AccentEngraved { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>? AccentEngravedTriangles { get; init; }
}
