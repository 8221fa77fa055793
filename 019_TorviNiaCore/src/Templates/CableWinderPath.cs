using TorviNia.Core.Models;
using System.Collections.Generic;

namespace TorviNia.Core.Templates
{
    // Cable-winder shape solver — the result types. The numbers behind the drawing:
    // the capacity, the fill, the spent length against the target, the laid pieces that
    // follow the cable's path, the bends, where the cables cross, the outer extent, and the
    // lead at either end. Types only — no solving here.
    public sealed record CableWinderLedger
    {
        public double LeadIn { get; init; }
        public int Full { get; init; }
        public double FullLength { get; init; }
        public int ClimbCount { get; init; }
        public double ClimbLength { get; init; }
        public int SwitchCount { get; init; }
        public double SwitchLength { get; init; }
        public double PartFraction { get; init; }
        public double PartLength { get; init; }
        public double LeadOut { get; init; }
        public double Extra { get; init; }
        public double Sum { get; init; }
        public double Target { get; init; }
        public double Polyline { get; init; }
        public bool Over { get; init; }
    }

    public sealed class CableWinderPath
    {
        public double Capacity { get; internal set; }
        public double CapacityWind { get; internal set; }
        public CableWinderLeadOut CapacityLeadOut { get; internal set; }
        public CableWinderFill Fill { get; internal set; }
        public double? ShortNeed { get; internal set; }
        /// <summary>
        /// Defaults to a lead-in marked None, so callers see an object rather than null when no
        /// lead-in was set.
        /// </summary>
        public CableWinderLeadIn LeadIn { get; internal set; } = new() { None = true };
        public CableWinderLeadOut LeadOut { get; internal set; }
        public IReadOnlyList<CableWinderPiece> Pieces { get; internal set; }
        public CableWinderUsed Used { get; internal set; }
        public CableWinderClash Clash { get; internal set; }
        /// <summary>
        /// Bends, Footprint and Cross start empty, so they can be enumerated unset. Pieces, Used,
        /// Fill and Ledger have no default and may be null.
        /// </summary>
        public IReadOnlyList<CableWinderBend> Bends { get; internal set; } = [];
        public CableWinderBend? MinBend { get; internal set; }
        /// <summary>
        /// Null when no package box was set; the two corners are kept as given.
        /// </summary>
        public (CadVector3 Extent1, CadVector3 Extent2)? PackageBox { get; internal set; }
        public IReadOnlyList<double[]> Footprint { get; internal set; } = [];
        public IReadOnlyList<CableWinderCrossLevel> Cross { get; internal set; } = [];
        public CableWinderLedger? Ledger { get; internal set; }

        // The cable's centerline — the laid pieces' polylines joined in order. Once points
        // have been collected, the first vertex of every further piece is dropped, because
        // it is the seam shared with the previous piece; only the seams drop, so a chain's
        // deliberately adjacent corner vertices survive.
        public IReadOnlyList<CadVector3> Centerline()
        {
            var points = new List<CadVector3>();
            // Before pieces are set this returns an empty list, never null.
            if (Pieces == null)
                return points;
            foreach (var piece in Pieces)
            {
                // Seams are dropped by position, not by comparing points, so pieces of 3 and 4
                // points give 6. If the first pieces have no points, the next piece keeps its
                // first vertex.
                for (int i = 0; i < piece.Points.Count; i++)
                    if (points.Count <= 0 || i != 0)
                        points.Add(piece.Points[i]);
            }
            // Returns a new list each call, so callers may keep it.
            return points;
        }
    }
}
