namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>
/// Immutable dimension snapshot for the plaque base.
/// </summary>
public sealed record PhotoPlaqueBaseDims(
    double Cl,
    double Ct,
    double Ew,
    double Bd,
    double Bh,
    double Sd,
    double SL,
    double ST,
    double BW,
    double Floor,
    double Side,
    double Z0,
    double Z1
);

/// <summary>
/// Immutable dimension snapshot for the photo holder.
/// </summary>
public sealed record PhotoPlaqueHolderDims(
    double Cl,
    double Ct,
    double Sw,
    double Lt,
    double Li,
    double Fo,
    double Fd,
    double Fh,
    double Sh,
    double Bl,
    double Te,
    double GW,
    double OW,
    double GT,
    double Zf0,
    double Zf1,
    double Ys,
    double Yr,
    double FW,
    double Fz0,
    double Fz1,
    double Win,
    double Cover
);
