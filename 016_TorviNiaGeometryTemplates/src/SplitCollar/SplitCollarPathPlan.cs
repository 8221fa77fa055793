using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>One assembly step of the single-seam path: what moves, along which direction and how far.</summary>
public sealed record SplitCollarPathStep
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public SplitCollarPathStepKind Kind { get; init; }
    /// <summary>True when the step is not evaluated; <see cref="OffWhy"/> says why.</summary>
    public bool Off { get; init; }
    public string? OffWhy { get; init; }
    public IReadOnlyList<string> Moving { get; init; } = Array.Empty<string>();
    /// <summary>Unit direction from the installed pose to the start pose.</summary>
    public CadVector3 Offset { get; init; }
    public double Distance { get; init; }
    /// <summary>Why the step is unresolved, or null.</summary>
    public string? Bad { get; init; }
    /// <summary>For an axial step: whether the shaft covers the whole collar width.</summary>
    public bool Cover { get; init; }
    /// <summary>+1 / −1 for a half ring's side; 0 otherwise.</summary>
    public int HalfSide { get; init; }
    public SplitCollarFastenerPieces? Fastener { get; init; }
}

/// <summary>The ordered steps of the single-seam path with the pieces they move.</summary>
public sealed record SplitCollarPathPlan(IReadOnlyList<SplitCollarPathStep> Steps, SplitCollarPieces Pieces);

/// <summary>The square prism around one screw hole.</summary>
public readonly record struct SplitCollarHoleBox(double X0, double X1, double Y0, double Y1, double Z0, double Z1);
