namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// Hole mark carried by a convex block: the index of a hole
/// (<paramref name="Hole"/>, -1 for none) and the Y coordinate of its face.
/// </summary>
public readonly record struct SplitCollarEdgeMark(
    int Hole, double FaceY
) {
    /// <summary>Mark without a hole (<c>Hole</c> -1, <c>FaceY</c> NaN).</summary>
    public static SplitCollarEdgeMark
        None {
        get {
            // NaN keeps FaceY from matching any real face coordinate, since NaN compares unequal
            // to every value.
            return new SplitCollarEdgeMark(-1, double.NaN);
        }
    }

    /// <summary>Whether the mark refers to a hole.</summary>
    public bool HasHole => Hole >= 0;
}

/// <summary>
/// A flat face of a block at a hole: the hole, which of its ends, the Y
/// coordinate of the face, its X extent and whether it is a seat for head or
/// nut.
/// </summary>
public sealed record SplitCollarHoleFace(
    int Hole, int Edge, double FaceY, double XLo, double XHi, bool IsSeat
) {
    /// <summary>Index of the hole (<see cref="SplitCollarSectionHole.Index"/>).</summary>
    public int Hole {
        get;
        init;
    } = Hole;

    /// <summary>End of the hole the face lies at.</summary>
    public int Edge {
        get;
        init;
    } = Edge;

    /// <summary>Y coordinate of the face (<c>mm</c>).</summary>
    public double FaceY {
        get;
        init;
    } = FaceY;

    /// <summary>Lower X bound of the face (<c>mm</c>).</summary>
    public double XLo {
        get;
        init;
    } = XLo;

    /// <summary>Upper X bound of the face (<c>mm</c>).</summary>
    public double XHi {
        get;
        init;
    } = XHi;

    /// <summary>
    /// Whether head or nut may seat on this face.
    /// </summary>
    public bool IsSeat {
        get;
        init;
    } = IsSeat;
}
