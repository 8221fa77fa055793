/*
 * Declares the emboss tool's value sets for assembly state, fit, coverage, XY basis, box contacts,
 * relations, rows, path states and conclusions, projections, faces and seats, plus
 * EmbossToolIssueLevel's severity strings, where Warning holds "warn". Members count from zero in
 * listed order, so inserting or reordering one shifts every later value and changes default(T).
 */
namespace TorviNia.Geometry.Templates.EmbossTool;

public static class EmbossToolIssueLevel {
  public const string Error = "error";
  public const string Warning = "warn";
  public const string Info = "info";
}

public enum EmbossToolAssemblyState { Off, Unknown, Known }

public enum EmbossToolFitKind { End, Radial }

public enum EmbossToolCoverage { None, Full, Partial, Outside }

public enum EmbossToolXyBasis { Nominal, Shrink, Cover }

public enum EmbossToolBoxContact { Sep, Touch, Hit }
public enum EmbossToolRelationKind { Hit, Poss, Touch, PTouch }
public enum EmbossToolPartKind { Item, Glyph }

public enum EmbossToolRowKind { End, Beam, Rad, Hole, Nut, Mat, Support, Obstacle }

public enum EmbossToolPathState { Hit, Poss, PTouch, Touch, Clear, Out, Unknown, Off, Idle }

public enum EmbossToolPathConclusion { Ok, Touch, PossibleTouch, Unknown, Hit, Off }

public enum EmbossToolProjectionKind { Ring, Corner, Edge, Clear }

public enum EmbossToolLowSource { Base, Texture }

public enum EmbossToolFaceKind { None, Face, Edge, Clear }

public enum EmbossToolSeatState { Ok, Corner, Gap, None }

public enum EmbossToolNominalSeat { None, Ring, Corner }
