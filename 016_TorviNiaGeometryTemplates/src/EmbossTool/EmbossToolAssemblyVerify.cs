namespace TorviNia.Geometry.Templates.EmbossTool;

using TorviNia.Core.Templates;

///<summary>Per-pair assembly residual row.</summary>
public sealed record EmbossToolHeadHole(string Id, string Name,
    string HoleName, double X0, double X1, double Diameter,
    double Margin, EmbossToolRelationClass Class);

/// <summary>Head and nut assembly seating: the faces on either side
/// and the seat result of the head and of the nut.</summary>
public sealed record EmbossToolAssemblySeats(
    EmbossToolFaceArea Left, EmbossToolFaceArea Right,
    EmbossToolSeatResult Head, EmbossToolSeatResult Nut)
{
    /// <summary>
    /// Only the held flag of the head seat result decides this; nothing else in that result is
    /// consulted.
    /// </summary>
    public bool HeadOk => Head.Held;
    public bool NutOk => Nut.Held;
}

/// <summary>One hardware part along the assembly axis.</summary>
public sealed record EmbossToolHwPart(string Id, string Name,
    double X0, double X1, double Ro, double Ri, double? Hex, bool Moves);

///<summary>Parts-only assembly verdict (Rows in assembly order).</summary>
public sealed class EmbossToolAssemblyResult
{
    public required IReadOnlyList<EmbossToolFitRow> Rows { get; init; }
    public required bool Use { get; init; }
    public required bool Known { get; init; }
    public required EmbossToolAssemblyState State { get; init; }
    public string? Why { get; init; }
    /// <summary>
    /// Linear scan returning the first row whose Id matches, so with duplicate Ids later rows are
    /// never returned; null when no row matches.
    /// </summary>
    public EmbossToolFitRow? Row(string id) => Rows.FirstOrDefault(r => r.Id == id);
    public required double Ax { get; init; }
    public required double Ea { get; init; }
    public required double AxFree { get; init; }
    public required EmbossToolFaceArea Face { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a result built without head holes can be enumerated without a
    /// null check.
    /// </summary>
    public IReadOnlyList<EmbossToolHeadHole> HeadHoles { get; init; } =
        Array.Empty<EmbossToolHeadHole>();
    /// <summary>
    /// Chain, Smooth, Seat and Worst are optional and may be left null, so callers must check
    /// before use.
    /// </summary>
    public EmbossToolHwChain? Chain { get; init; }
    public double? Smooth { get; init; }
    public EmbossToolAssemblySeats? Seat { get; init; }
    /// <summary>The head meets board-1 FIRST (the head→nut map is
    /// IDENTITY only then). False = the nut meets the head, the DATA
    /// walk is reversed.</summary>
    public bool HeadFirst { get; init; }
    public EmbossToolRelationClass? Worst { get; init; }
}
