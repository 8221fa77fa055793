namespace TorviNia.Core.Templates;

/// <summary>
/// One constraint on the sleeve cross-section in the R–Z plane: a
/// straight segment from (<see cref="Rin"/>, <see cref="Z"/>) to
/// (<see cref="Rout"/>, <see cref="Z"/>). <see cref="Side"/> names
/// which profile owns the row; <see cref="Tag"/> classifies it.
/// </summary>
public sealed record BushingWallPoint(double Z, BushingProfileSide Side, BushingWallTag Tag, double Rin, double Rout)
{
    /// <summary>The wall thickness at this segment: <c>Rout − Rin</c>.</summary>
    public double W => Rout - Rin;
}
