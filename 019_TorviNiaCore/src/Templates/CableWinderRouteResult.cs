using System.Collections.Generic;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// One route leg between tangent points: its points, length, straight run,
/// swept angle, radius, type and side.
/// </summary>
public sealed class CableWinderRouteResult
{
    public required List<CadVector2> Points { get; set; }
    /// <summary>
    /// Length stays settable while the other geometry is init-only, so it can be adjusted after the
    /// leg is built.
    /// </summary>
    public double Length { get; set; }
    public double Straight { get; init; }
    public double Sweep { get; init; }
    public double R { get; init; }
    public string Type { get; init; } = "";
    public int Side { get; init; }
    /// <summary>
    /// The straight run out of the start point, kept beside <see cref="Straight"/>.
    /// </summary>
    public double LeadStraight { get; set; }
}
