using Clipper2Lib;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>One turn of a periodic pattern and its region.</summary>
public sealed record EmbossToolPeriodicPiece(int Turn, Paths64 Region);
