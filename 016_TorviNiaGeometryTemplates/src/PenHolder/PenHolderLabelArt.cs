using System.Numerics;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PenHolder;

// One label element, already measured and laid out in label coordinates.
//
// Text and Pattern are kept apart; All joins them. U0..U1 and V0..V1 bound the artwork. For a pad the pad's own rectangle is the artwork's
// box grown by 2.5 on every side.
public sealed record PenHolderLabelArt(
    string Target,
    PenHolderLabelArea Area,
    Vector2[][] Text,
    Vector2[][] Pattern,
    double Height,
    double U0,
    double U1,
    double V0,
    double V1,
    double Relief
)
{
    /// <summary>
    /// Text comes first, then pattern, so indices into All for text match those in Text.
    /// </summary>
    public Vector2[][] All => [.. Text, .. Pattern];

    /// <summary>
    /// Only an area whose kind is exactly "pad" counts; any other kind, including a differently
    /// cased one, is treated as plain text.
    /// </summary>
    public bool IsPad => Area.Kind == "pad";

    /// <summary>
    /// The pad grows 2.5 past the artwork; with U0 = 10 and U1 = 40 the pad spans 7 to 43 along u.
    /// </summary>
    public double PadU0 => U0 - 2.5;

    public double PadU1 => U1 + 2.5;

    public double PadV0 => V0 - 2.5;

    public double PadV1 => V1 + 2.5;

    // The range along u the artwork must be fitted into: the pad's own range for a pad, the text band otherwise.
    public (double A, double B) Window => IsPad ? (PadU0, PadU1) : (U0, U1);

    // How much the border may clip off the pad's rim: a fixed allowance plus the larger of the area's gaps at the pad's two ends.
    public double PadEdge => IsPad ? 0.8 + Math.Max(Area.GapAt(PadU0), Area.GapAt(PadU1)) : 0d;

    // The box is the pad rectangle when there is one, the artwork's own box otherwise.
    public (double U0, double U1, double V0, double V1) Box => IsPad ? (PadU0, PadU1, PadV0, PadV1) : (U0, U1, V0, V1);
}
