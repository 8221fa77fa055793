using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using System;
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// Headphone-stand wall geometry: plate and arm dimensions, the two hook
/// heights, the plate outline and the tool paths that cut it.
/// </summary>
public sealed record HeadphoneStandWall
{
    public double Dw { get; init; }
    public double Wa { get; init; }
    public double Ta { get; init; }
    public double Za { get; init; }
    public double Wp { get; init; }
    public double Hp { get; init; }
    public double Tp { get; init; }
    public double Rp { get; init; }
    public double Dh { get; init; }
    public double Dk { get; init; }
    public double Hk { get; init; }
    public double Tool { get; init; }
    public double Z1 { get; init; }
    public double Z2 { get; init; }
    /// <summary>
    /// Spacing is the vertical distance from Z1 to Z2, for example Z1 = 40 and Z2 = 95 give 55. It
    /// is negative when Z2 sits below Z1, since nothing here orders the two.
    /// </summary>
    public double Spacing => Z2 - Z1;

    /// <summary>
    /// The plate outline polygon.
    /// </summary>
    public required CadVector2[] PlateOutline { get; init; }

    /// <summary>
    /// The outer saddle position.
    /// </summary>
    public double YSaddleOut { get; init; }

    /// <summary>
    /// The inner saddle position.
    /// </summary>
    public double YSaddleIn { get; init; }

    /// <summary>
    /// The arm's depth, -Tp - YSaddleOut.
    /// </summary>
    public double ArmLength => -Tp - YSaddleOut;

    public bool HeadKnown { get; init; }
    public bool HeadHeightKnown { get; init; }
    public double? HeadBearing { get; init; }
    /// <summary>
    /// HoleMargins defaults to an empty list, so readers can iterate it without a null check when
    /// no margins are set.
    /// </summary>
    public IReadOnlyList<double> HoleMargins { get; init; } = Array.Empty<double>();
    public double ToolRadius { get; init; }
    public double? HeadGap { get; init; }
    /// <summary>
    /// ToolPaths has no setter and starts empty. Callers fill the list in place, and a with-copy
    /// shares the same list.
    /// </summary>
    public List<HeadphoneStandToolPath> ToolPaths { get; } = new List<HeadphoneStandToolPath>();
}
