
namespace TorviNia.Core.Templates
{
    /// <summary>The tool-hardware screen state (direction, the mm inputs, the axis inputs, validity flags
    /// and unknown reason). Derived members: Scope, HeadFirst, AxEffective, EaEffective.</summary>
    public sealed record EmbossToolHardwareSpec(bool Use, bool Show, string Source, bool Known, string Direction,
        double Ds, double L, double Ls, double Dh, double Th, double Wd, double Wi, double Wt, double Nt, double Nf, double Ed,
        double Ax, double Ea, bool FieldBad, bool AxisBad, string UnknownReason)
    {
        // ---- derived members ----
        /// <summary>Use→known? known : unknown, else off.</summary>
        public EmbossToolScope Scope => Use ? (Known ? EmbossToolScope.Known : EmbossToolScope.Unknown) : EmbossToolScope.Off;
        /// <summary>Direction == "head".</summary>
        public bool HeadFirst => Direction == "head";
        /// <summary>Axis angle — axis-bad or non-finite ⇒ 0, else the angle.</summary>
        public double AxEffective => (AxisBad || !double.IsFinite(Ax)) ? 0.0 : Ax;
        /// <summary>Articulation angle — axis-bad or non-finite ⇒ 0, else the angle.</summary>
        public double EaEffective => (AxisBad || !double.IsFinite(Ea)) ? 0.0 : Ea;
    }

    /// <summary>The glue-material screen state (position, size, thickness + unknown reason).
    /// Derived member: Scope.</summary>
    public sealed record EmbossToolMaterialSpec(bool Use, bool Show, string Source, bool Known,
        double Cx, double Cy, double W, double D, double Thickness, string UnknownReason)
    {
        /// <summary>Use→known? known : unknown, else off (same derivation as the hardware Scope).</summary>
        public EmbossToolScope Scope => Use ? (Known ? EmbossToolScope.Known : EmbossToolScope.Unknown) : EmbossToolScope.Off;
    }
}
