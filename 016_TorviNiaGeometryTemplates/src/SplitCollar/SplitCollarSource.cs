/*
 * Carries the result of deriving a split collar's scope from its source. The result holds a state
 * and reason, an optional condition that supplies the digest and missing keys, and the cut box
 * with its size. It also holds the trimmed-off parts, any over-limit values per axis, ownership
 * flags and the mesh in local coordinates.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>被裁掉的那一段。</summary>
public sealed record SplitCollarSourcePart(string Key, string Name, HandStampBox3 Box);

/// <summary>没留够的那条。</summary>
public sealed record SplitCollarSourceOver(int Axis, double Value, IReadOnlyList<string> Who)
{
    /// <summary>
    /// Any axis value other than 0 or 1 is named Z, including negatives and values above 2.
    /// </summary>
    public string AxisName => Axis switch { 0 => "X", 1 => "Y", _ => "Z" };
}

/// <summary>来源派生的判定：切开部件的范围没出错，就得到切开部件的形状。</summary>
public sealed record SplitCollarSourceScopeResult
{
    public required SplitCollarSourceScopeState State { get; init; }
    public required string Why { get; init; }
    public SplitCollarSourceCondition? Condition { get; init; }
    public SplitCollarSourceConditionStatus ConditionStatus { get; init; }
    public string? Digest => Condition?.Digest;
    /// <summary>
    /// Without a condition this is an empty list rather than null.
    /// </summary>
    public IReadOnlyList<string> MissingKeys => Condition?.MissingKeys ?? Array.Empty<string>();
    /// <summary>切开后那一块。</summary>
    public HandStampBox3? Box { get; init; }
    /// <summary>
    /// This is null whenever Box is null.
    /// </summary>
    public IReadOnlyList<double>? Size => Box?.Size;
    /// <summary>被裁掉的部件。</summary>
    public IReadOnlyList<SplitCollarSourcePart> Parts { get; init; } = Array.Empty<SplitCollarSourcePart>();
    public IReadOnlyList<SplitCollarSourceOver> Over { get; init; } = Array.Empty<SplitCollarSourceOver>();
    public bool ShaftInProduct { get; init; }
    public IReadOnlyList<string> Purchased { get; init; } = Array.Empty<string>();
    public bool MissingOwnership { get; init; }
    public bool Conflict { get; init; }
    /// <summary>局部坐标里的网格。</summary>
    public CadMeshData? LocalMesh { get; init; }

    public static string Basis => SplitCollarGeometryText.T("scs.basis");

    public IReadOnlyList<string> PartNames
    {
        get
        {
            var names = new List<string>();
            // A new list is built on every read, in the same order as Parts.
            names.AddRange(Parts.Select(p => p.Name));
            return new PremiseReadOnlyList<string>(names);
        }
    }

    /// <summary>
    /// Only the Ok state counts as success; a set Box or LocalMesh does not.
    /// </summary>
    public bool IsOk => State == SplitCollarSourceScopeState.Ok;
}
