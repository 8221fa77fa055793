using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates
{
    // ==================================================================
    // BagClipRadiusTable — rod and bore radius spans along the net.
    //
    // Cuts lists the start and end coordinate of every rod span.
    // ==================================================================
    public sealed class BagClipRadiusTable
    {
        public required IReadOnlyList<BagClipRodSpan> Rods { get; init; }
        public required IReadOnlyList<BagClipBoreSpan> Bores { get; init; }

        public IReadOnlyList<double> Cuts
        {
            get
            {
                var cuts = new List<double>();
                cuts.AddRange(Rods.SelectMany(r => new[] { r.X0, r.X1 }));
                // Cuts holds two entries per rod, X0 then X1, in rod order, unsorted and with
                // duplicates kept; bores add nothing.
                return [.. cuts];
            }
        }

        /// <summary>
        /// Min and Max throw on an empty Rods list.
        /// </summary>
        public double RodMin => Rods.Min(r => r.X0);
        public double RodMax => Rods.Max(r => r.X1);

        /// <summary>Largest rod radius at x. -1 outside all rod spans.</summary>
        public (double R, string Tag) RodAt(double x)
        {
            double best = -1; string tag = null;
            foreach (var r in Rods)
            {
                // Bounds are exclusive, so x exactly on a span end gets no radius from that span;
                // with no match the result stays (-1, null).
                if (x > r.X0 && x < r.X1)
                {
                    double v = r.At(x);
                    if (v > best) { best = v; tag = r.Tag; }
                }
            }
            return (best, tag);
        }

        /// <summary>
        /// In + Tag + Index of the TIGHTEST bore at net coord u.
        /// In is positive infinity outside all bores.
        /// </summary>
        public (double In, string Tag, int Index) BoreAt(double u)
        {
            double best = double.PositiveInfinity; string tag = null; int idx = 0;
            foreach (var b in Bores)
                if (u > b.X0 && u < b.X1 && b.In < best)
                { best = b.In; tag = b.Tag; idx = b.Index; }
            return (best, tag, idx);
        }
    }
}
