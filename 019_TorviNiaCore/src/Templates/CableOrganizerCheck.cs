/*
 * Immutable records that hold the results of checking cable routes through an organizer: sampled
 * path steps, thread state, connector fit and a head check. Several of them expose derived Ok
 * flags computed from their other values.
 */
using System.Collections.Generic;
using System.Globalization;

namespace TorviNia.Core.Templates
{
    public sealed record CableOrganizerPathStep(double Z, double Penetration, string Part);
    public sealed record CableOrganizerPath
    {
        public int Steps { get; init; }
        public double Worst { get; init; }
        public double? WorstZ { get; init; }
        public CableOrganizerPathStep? First { get; init; }
        public double FirstDrop { get; init; }
        /// <summary>
        /// Ok is true exactly when no First step was recorded, whatever Worst or FirstDrop hold.
        /// </summary>
        public bool Ok => First is null;
        public double ZTop { get; init; }
        public double ZSeat { get; init; }
        public double Need { get; init; }
    }

    public sealed record CableOrganizerThread(string State, bool RectOk = false, bool BootOk = false, bool Turned = false);
    public sealed record CableOrganizerRoute
    {
        public required int Slot { get; init; }
        public required int Index { get; init; }
        public required string Id { get; init; }
        /// <summary>
        /// Label is one-based: Index 0 gives "C1". Invariant culture keeps the digits the same in
        /// every locale.
        /// </summary>
        public string Label => "C" + (Index + 1).ToString(CultureInfo.InvariantCulture);
        public required double Diameter { get; init; }
        public required double Hole { get; init; }
        public required double Entry { get; init; }
        /// <summary>
        /// Delta is the clearance. For example, Hole 5.2 with Diameter 4.8 gives 0.4, and it is
        /// negative when the cable is wider than the hole.
        /// </summary>
        public double Delta => Hole - Diameter;
        public required double Occupancy { get; init; }
        public double X { get; init; }
        public CableOrganizerSection? Section { get; init; }
        public CableOrganizerPath Path { get; init; } = new();
        public CableOrganizerThread Thread { get; init; } = new CableOrganizerThread("unknown");
        public (bool Ok, double Depth, double X0, double X1) Connector { get; init; }
        public bool Own { get; init; }
    }

    public sealed record CableOrganizerHead(double Radius, double Outer, double ToBlock, IReadOnlyList<string> Hits, double Seat, bool SeatOk)
    {
        /// <summary>
        /// Outer and ToBlock are allowed a 0.0005 shortfall below 0 and 0.3, while any hit fails
        /// the check.
        /// </summary>
        public bool Ok => SeatOk && Outer >= -0.0005 && ToBlock >= 0.2995 && Hits.Count == 0;
    }
}
