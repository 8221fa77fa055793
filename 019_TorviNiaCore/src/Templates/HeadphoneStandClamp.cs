/*
 * Immutable record of clamp dimensions: callers set the stored values once through an object
 * initializer and get copies with `with` expressions. Derived heights and the pad radius are
 * recomputed on every read, so they always match the stored values they come from.
 */
using TorviNia.AiServer.Contracts;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Templates;

// 데스크톱 헤드폰 걸이 클램프의 치수 파라미터(단위 mm). 파생값은 입력 치수에서 바로 계산된다.
public sealed record HeadphoneStandClamp
{
    /// <summary>
    /// Any dimension left out of the initializer stays 0, and no range is checked here.
    /// </summary>
    public double T { get; init; }
    public double PU { get; init; }
    public double PL { get; init; }
    public double TP { get; init; }
    public double DP { get; init; }
    public double Dr { get; init; }
    public double Hr { get; init; }
    public double W { get; init; }
    public double Ws { get; init; }
    public double Tu { get; init; }
    public double Dt { get; init; }
    public double G { get; init; }
    public double GE { get; init; }
    public double Ys { get; init; }
    public double WT { get; init; }
    public double WB { get; init; }
    public double Tl { get; init; }
    public double ZUi { get; init; }
    public double ZUt { get; init; }
    public double ZLi { get; init; }
    public double ZLb { get; init; }
    public double YS0 { get; init; }
    public double YS1 { get; init; }
    public double YTip { get; init; }
    public double F { get; init; }
    public double ENut { get; init; }
    public double ESeat { get; init; }
    /// <summary>
    /// Side is the only integer dimension, and its values are not restricted here.
    /// </summary>
    public int Side { get; init; }
    public double Q { get; init; }
    public double PadBottom { get; init; }
    public double TipFinal { get; init; }
    public double PNeed { get; init; }
    public double PMax { get; init; }
    public double Reserve { get; init; }
    public double DS { get; init; }
    public double Dh { get; init; }
    public double S { get; init; }
    public double M { get; init; }
    public double Cn { get; init; }
    public double Cm { get; init; }
    public double Ls { get; init; }
    public double DK { get; init; }
    public double HK { get; init; }
    public double Dy { get; init; }
    public double Wa { get; init; }
    public double Ta { get; init; }
    /// <summary>
    /// The tuple elements are unnamed (Item1, Item2), and their order is not checked.
    /// </summary>
    public (double, double) DeskRange { get; init; }
    public double NeedDepth { get; init; }

    // 패드 반지름과 윗면 높이.
    public double PadRadius => DP / 2d;
    /// <summary>
    /// Example: PadBottom 10 and TP 3 give PadTop 13; DP 20 gives PadRadius 10.
    /// </summary>
    public double PadTop => PadBottom + TP;

    // 너트 구간의 아래/위 높이.
    public double ZN0 => ZLb + WB;
    /// <summary>
    /// ZN1 minus ZN0 equals M plus Cm, so ZN1 lies above ZN0 only when that sum is positive.
    /// Example: ZLb 5, WB 2, M 6 and Cm 1 give ZN0 7 and ZN1 14.
    /// </summary>
    public double ZN1 => ZLb + WB + M + Cm;

    /// <summary>
    /// Nullable, so it stays null when not set, whereas DeskRange defaults to (0, 0).
    /// </summary>
    public (double, double)? Obstacle { get; init; }

    /// <summary>
    /// An object initializer that leaves out any of these four parts will not compile.
    /// </summary>
    public required HeadphoneStandSolid Rod { get; init; }
    public required HeadphoneStandSolid Knob { get; init; }
    public required HeadphoneStandSolid Nut { get; init; }
    public required HeadphoneStandSolid HandRing { get; init; }
}
