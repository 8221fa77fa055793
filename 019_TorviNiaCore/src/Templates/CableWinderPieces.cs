using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>One coherent wire segment of the winding.</summary>
public sealed class CableWinderPiece
{
    public required string Kind { get; init; }
    /// <summary>
    /// Ordered along the wire; consumers join consecutive points into the segment.
    /// </summary>
    public required IReadOnlyList<CadVector3> Points { get; init; }
    public IReadOnlyList<string>? Tags { get; init; }

    /// <summary>Zone index, or the slot index when <see cref="Kind"/> is <c>"slot"</c>.</summary>
    public int J { get; init; }

    /// <summary>Bridge index.</summary>
    public int B { get; init; }

    public string? Group { get; init; }

    /// <summary>Interval index within a zone.</summary>
    public int I { get; init; }

    /// <summary>Taper-stage label.</summary>
    public string? Zt { get; init; }

    /// <summary>
    /// Fill fraction for the segment; it defaults to 1, meaning full.
    /// </summary>
    public double F { get; init; } = 1.0;
    public double Length { get; init; }
    /// <summary>
    /// Set for slot pieces, whose J then holds the slot index.
    /// </summary>
    public CableWinderSlot? Slot { get; init; }
    public string? End { get; init; }
    public bool ExitTop { get; init; }
}

/// <summary>Fill state of one piece of wire along the loop.</summary>
public sealed record CableWinderFill(
    int I,
    double F,
    bool Over,
    double Deficit,
    double Extra,
    double Wound,
    double Capacity);
