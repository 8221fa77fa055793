/*
 * Declares the bookmark template's value sets for parts, scopes, target and path states, path
 * conclusions, phases and page sides, plus BookmarkIssueLevel's severity strings, where Warning
 * holds "warn". Members count from zero in listed order, so reordering changes their integer
 * values and each type's default.
 */
namespace TorviNia.Geometry.Templates.Bookmark;

public static class BookmarkIssueLevel {
  public const string Error = "error";
  public const string Warning = "warn";
  public const string Info = "info";
}

public enum BookmarkContentPartKind {
  Item,
  Glyph,
}

public enum BookmarkRootConnection { Fused, Tangent, Gap }

public enum BookmarkScope { Off, Unknown, Known }

public enum BookmarkPart { None, Slip, Blade, Frame, Ramp, Head, EngraveFloor, Relief, ReliefEdge }

public enum BookmarkTargetState { Ok, Off, Part, Shallow, Maybe }

public enum BookmarkPathState { Hit, Poss, PTouch, Touch, Clear, Out, Unknown, Off, Idle }

public enum BookmarkPathConclusion { Ok, Touch, PossibleTouch, Unknown, Hit, Off }

public enum BookmarkPhase { Approach, Hold, Exit }

public enum BookmarkRowKind { Up, Lo, All }

public enum BookmarkPageSide { Up, Lo, All }
