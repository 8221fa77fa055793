/*
 * Sealed records describe a pendant's body dimensions, its content items, holes, bridges spanning
 * two points, and per-character glyph outlines built from point rings; record value equality lets
 * two instances with equal members compare equal.
 */
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.HolidayPendant
{
    public sealed record HolidayPendantBody(
        string Shape,
        double L,
        double W,
        double R,
        double T,
        string Structure,
        double RingWidth
    )
    {
        /// <summary>
        /// Half of L, so an L of 40 gives 20; Hh halves W the same way.
        /// </summary>
        public double Hw => L / 2.0;
        public double Hh => W / 2.0;
        /// <summary>
        /// Always equal to Hh, since both are W / 2.
        /// </summary>
        public double YTop => W / 2.0;
    }

    public sealed record HolidayPendantContent(
        string Source,
        string Id,
        string Name,
        string Role,
        HolidayPendantPrim Prim,
        bool Connect = false,
        double Width = 0.0
    );

    public sealed record HolidayPendantHole(
        string Id,
        string Name,
        string Source,
        (double X, double Y) C,
        double R,
        HolidayPendantPrim Prim
    );

    public sealed record HolidayPendantBridgeShape(
        string Id,
        string Name,
        (double X, double Y) P0,
        (double X, double Y) P1,
        double W,
        HolidayPendantPrim Prim,
        int Slot
    );

    /// <summary>
    /// Each array in Rings holds one sequence of points for the character at Index.
    /// </summary>
    public sealed record HolidayPendantGlyph(
        string Character,
        int Index,
        IReadOnlyList<(double X, double Y)[]> Rings
    );
}
