using System.Text.Json.Serialization;

namespace TorviNia.Core.Procedural;

/// <summary>
/// The compact recipe that can regenerate a selected solid. <see cref="Values"/> are the current
/// user settings; <see cref="Parameters"/> define their units, names, defaults, and bounds.
/// </summary>
public sealed record CadProceduralProgram(
    Guid Id,
    IReadOnlyList<CadParameterDefinition> Parameters,
    IReadOnlyDictionary<string, double> Values,
    IReadOnlyList<CadFeatureNode> Nodes)
{
    /// <summary>Serialized program format. Increase when deterministic program semantics change.</summary>
    public int Version { get; init; } = 1;

    /// <summary>
    /// The seed this program generates with, used by template nodes that inherit the program's seed.
    /// Defaults to zero.
    /// </summary>
    public int Seed { get; init; }

    /// <summary>
    /// The source artifacts this program's solids are derived from. Empty by default.
    /// </summary>
    public IReadOnlyList<CadProceduralInputAsset> Inputs { get; init; } = [];

    /// <summary>
    /// Every distinct output identity any node in <see cref="Nodes"/> can emit, mapped to the node that
    /// owns it. Absent (null) for a program with no such mapping authored.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<CadNativeOutputOwner>? OutputOwnership { get; init; }
}
