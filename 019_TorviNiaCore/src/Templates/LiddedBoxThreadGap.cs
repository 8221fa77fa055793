/*
 * Holds an immutable gap-check result and a set of init-only lengths, deriving turn counts and
 * helix angles in radians from them by dividing by P.
 */
namespace TorviNia.Core.Templates;

public sealed record LiddedBoxThreadGap(double Minimum, double At, int Segments, double Sag, double Margin, string Status)
    {
        /// <summary>
        /// Any Status but "fail" counts, so a status other than "pass" gives GeometryOk true yet Ok
        /// false.
        /// </summary>
        public bool GeometryOk => this.Status != "fail";
        /// <summary>
        /// Only the exact, case-sensitive string "pass" sets this.
        /// </summary>
        public bool Ok => this.Status == "pass";
    };

    public sealed record LiddedBoxThreadLayout
    {
        public double P { get; init; }
        public double Le { get; init; }
        public double Hd { get; init; }
        public double Cr { get; init; }
        public double Cf { get; init; }
        public double Trw { get; init; }
        public double TL { get; init; }
        public double TT { get; init; }
        public double Din { get; init; }
        public double Dr { get; init; }
        public double Dc { get; init; }
        public double Dmi { get; init; }
        public double Dma { get; init; }
        public double Dlid { get; init; }
        public double Flat { get; init; }
        public double Be { get; init; }
        public double Bi { get; init; }
        public double CrestIn { get; init; }
        public double RootIn { get; init; }
        public double Ze0 { get; init; }
        public double Ze1 { get; init; }
        public double Zi0 { get; init; }
        public double Zi1 { get; init; }
        public double OverlapTop { get; init; }
        public double OverlapBottom { get; init; }
        public double ZSkirt { get; init; }
        public double Skirt { get; init; }
        public double ZShoulder { get; init; }
        public double Neck { get; init; }
        public double ZTop { get; init; }
        public double Travel { get; init; }
        /// <summary>
        /// A P of zero yields infinity or NaN here rather than an exception, as in every ratio
        /// below.
        /// </summary>
        public double Turns => this.Travel / this.P;
        public double FullTurns => this.Le / this.P;
        public required LiddedBoxThreadGap Gap { get; init; }
        /// <summary>
        /// For P = 2 and Ze1 − Ze0 = 6 this gives 2π·3 = 6π, three full turns.
        /// </summary>
        public double ExternalTurnsAngle => 2 * Math.PI * (this.Ze1 - this.Ze0) / this.P;

        // Start angle, measured from the external helix start, offset by half a pitch.
        public double InternalPhi0 => 2 * Math.PI * (this.Zi0 - this.Ze0 - this.P / 2) / this.P;

        /// <summary>
        /// For Zi1 − Ze0 = 5 and P = 2 this gives 2π·(5 − 1)/2 = 4π.
        /// </summary>
        public double InternalPhi1 => 2 * Math.PI * (this.Zi1 - this.Ze0 - this.P / 2) / this.P;
    }
