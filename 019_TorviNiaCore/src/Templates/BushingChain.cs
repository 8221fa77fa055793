using System;

namespace TorviNia.Core.Templates;

// ── The chain: construction sheet for a sleeve bushing ────────────────
//
// The structure, its reference diameters, its axial placement and its
// two clearances, each derived value computed from the stored inputs:
//
//   Diameters: Rh = Dh / 2, R = D / 2, Rf = Df / 2 for S-02.
//   Thickness: Tw = R − Rh, Pf = (Df − D) / 2 for S-02.
//   Axial:     Lb = L − Tf, ZA = −Tf and ZB = Lb for S-02.
//   Shaft:     Cd = Dh − Ds, Cr = Cd / 2.
//   Mount:     Cb = Db − D, Cbr = Cb / 2.

/// <summary>
/// Sleeve-bushing construction sheet, S-01 through S-03. Holds the
/// stored dimensions, the shaft and the mount, the press and install
/// verdicts, and derives the radii, wall thickness, flange profile,
/// axial positions and clearances from them. ZA/ZB differ from the
/// plain ends only for S-02 (ZA = −Tf, ZB = L − Tf).
/// </summary>
public sealed record BushingChain
{
    /// <summary>The structure: S-01, S-02 or S-03.</summary>
    public required BushingStructure Structure { get; init; }

    /// <summary>
    /// S-02 only — the structure with a flange ring. ZA, ZB, Rf and Pf
    /// use the flange only here.
    /// </summary>
    public bool IsS02 => Structure == BushingStructure.S02;

    /// <summary>The nominal bore.</summary>
    public required double D0 { get; init; }

    /// <summary>The structure's diametral step.</summary>
    public required double DeltaD { get; init; }

    /// <summary>Bearing I.D.</summary>
    public required double Dh { get; init; }

    /// <summary>Dh / 2.</summary>
    public double Rh => Dh / 2;

    /// <summary>Bearing O.D.</summary>
    public required double D { get; init; }

    /// <summary>D / 2.</summary>
    public double R => D / 2;

    /// <summary>The flange O.D.</summary>
    public required double Df { get; init; }

    /// <summary>
    /// The flange outer radius for S-02 (Df / 2). For S-01 and S-03
    /// there is no flange: the radius is R.
    /// </summary>
    public double Rf => IsS02 ? Df / 2 : R;

    /// <summary>t_f — the flange thickness.</summary>
    public required double Tf { get; init; }

    /// <summary>L — the overall length.</summary>
    public required double L { get; init; }

    /// <summary>Lb = L − Tf — the bore zone's length.</summary>
    public double Lb => L - Tf;

    /// <summary>ZA = −Tf for S-02; zero for S-01/S-03.</summary>
    public double ZA => IsS02 ? -Tf : 0;

    /// <summary>ZB = Lb for S-02; L for S-01/S-03.</summary>
    public double ZB => IsS02 ? Lb : L;

    /// <summary>c_a — the first corner chamfer.</summary>
    public required double ChamferA { get; init; }

    /// <summary>c_b — the second corner chamfer.</summary>
    public required double ChamferB { get; init; }

    /// <summary>
    /// Lstr = L − c_a − c_b — the straight body left between the two
    /// corner chamfers.
    /// </summary>
    public double Lstr => L - ChamferA - ChamferB;

    /// <summary>T_w = R − R_h — the wall thickness.</summary>
    public double Tw => R - Rh;

    /// <summary>
    /// P_f = (D_f − D) / 2 — the flange profile, S-02 only; NaN for
    /// S-01/S-03.
    /// </summary>
    public double Pf => IsS02 ? (Df - D) / 2 : Double.NaN;

    /// <summary>The carrier shaft.</summary>
    public required BushingShaftChain Shaft { get; init; }

    /// <summary>The mount feature.</summary>
    public required BushingMountChain Mount { get; init; }

    /// <summary>
    /// C_d = D_h − D_s — the shaft clearance. NaN when the shaft is off.
    /// </summary>
    public double Cd => !Shaft.On ? Double.NaN : Dh - Shaft.Ds;

    /// <summary>C_r = C_d / 2.</summary>
    public double Cr => Cd / 2;

    /// <summary>
    /// C_b = D_b − D — the mount clearance. NaN when the mount is off.
    /// </summary>
    public double Cb => !Mount.On ? Double.NaN : Mount.Db - D;

    /// <summary>C_br = C_b / 2.</summary>
    public double Cbr => Cb / 2;

    /// <summary>The press verdict.</summary>
    public required bool PressIntent { get; init; }

    /// <summary>The install verdict.</summary>
    public required bool InstallPlan { get; init; }
}
