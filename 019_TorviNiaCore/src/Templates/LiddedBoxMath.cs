namespace TorviNia.Core.Templates;

/// <summary>The front keyhole U (§4) or crescent (§7): width × height plus a sampled profile.</summary>
public sealed record LiddedBoxNotch(
    string Kind, double Width, double Height, double HeightInput, double HeightMax,
    LiddedBoxCircle? Circle, bool Exact, double Chord, double FrontY)
{
    public const string UKind = "U";
    public const string CrescentKind = "crescent";

    /// <summary>
    /// Set by initializer only; left unset it stays 0.
    /// </summary>
    public double Shoulder { get; init; }
}

/// <summary>§6.3 building fit: C, T_L, L_o and the resulting skirt bounds.</summary>
public sealed record LiddedBoxSkirtFit(
    double C, double TL, double Lo, DeskTrayBounds Inner, DeskTrayBounds Outer, double ZSkirt)
{
    /// <summary>
    /// Offsets are negative, reaching inward past the clearance and the wall together: with C = 0.3
    /// and TL = 2, OuterN is -2.3.
    /// </summary>
    public double OuterN => -(C + TL);
    /// <summary>
    /// Only the clearance is offset, so with C = 0.3 this is -0.3, always less inward than OuterN
    /// while TL is positive.
    /// </summary>
    public double InnerN => -(C);
    public double OuterCorner { get; init; }
    public double InnerCorner { get; init; }
}

/// <summary>§6.5/§8 lid-plug fit and its captured band positions.</summary>
public sealed record LiddedBoxPlugFit(
    double C, double Li, double Ts2, DeskTrayBounds SkirtOuter, DeskTrayBounds SkirtInner, double ZSkirt)
{
    public double OuterN { get; init; }
    public double InnerN { get; init; }
}
