/*
 * Immutable positional records with value equality and no behaviour, carrying per-component
 * measurements, including a min/max box and a Z0 to Z1 pair, and per-point or per-station process
 * data.
 */
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.PatternCoaster;

public sealed record PatternCoasterComponent((double X, double Y) Q, double Volume, double Area,
    (double MinX, double MinY, double MaxX, double MaxY) Box, double Z0, double Z1);

public sealed record PatternCoasterProcAt(string St, PatternCoasterMaterial M,
    bool Seat, IReadOnlyList<string> Touch, IReadOnlyList<string> Poss, IReadOnlyList<string> Names);

public sealed record PatternCoasterProcPoint(double D, string St, IReadOnlyList<string> Names,
    IReadOnlyList<string> Touch, IReadOnlyList<string> Poss, bool Clip);
