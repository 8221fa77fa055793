/*
 * Declares the remaining stencil enums, mostly on single lines: scope, XY basis, paper coverage
 * and runs, part and row kinds, path scope, pen classes, path phases and alignment results.
 */
using System.Numerics;

namespace TorviNia.Geometry.Templates.Stencil;

public enum StencilScope { Off, Unknown, Known }
public enum StencilXyBasis { Nominal, Shrink, Cover }
public enum StencilPaperCoverage { Full, Partial, Off, None }
public enum StencilPaperRunKind { In, Edge, Out }
public enum StencilPartKind { Item, Glyph }
public enum StencilRowKind { Paper, Obstacle, Pen, PenObstacle }
public enum StencilPathScope { Off, Known, NoPen, Unknown }
public enum StencilPenClass
{
    Separated,
    Touch,
    PossibleTouch,
    Unconfirmed,
    Penetrating,
    Unknown,
    Above,
    Off
}
public enum StencilPathPhase { Down, Draw, Up, Move }
public enum StencilPathAlign { Ok, Outside, InMaterial, TargetMissing, Other }
