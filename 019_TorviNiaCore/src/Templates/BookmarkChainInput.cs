namespace TorviNia.Core.Templates;

/// <summary>
/// Parametry wejściowe geometrii łańcucha zakładki, razem z tolerancjami.
/// </summary>
public sealed record BookmarkChainInput(
    BookmarkStyle Style,
    double L,
    double Ts,
    double SlipW,
    double RodW,
    double Th,
    double H,
    double Lam,
    double Ov,
    double PlaqueW,
    double T,
    double G,
    double Ls,
    double Gr,
    double M,
    bool Neg,
    double ReliefH,
    double EngraveD,
    double TMin,
    double AMin,
    double Urc,
    double Utr,
    double Rt,
    double Rc,
    double Nt,
    bool RoundEnd,
    double Brc,
    double Tz,
    bool HoleOn,
    double Hd,
    double Hy);
