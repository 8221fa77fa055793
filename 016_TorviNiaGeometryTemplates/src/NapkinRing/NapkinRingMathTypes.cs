/*
 * Declares napkin-ring value sets for box relations, domain methods, rows, scope, target and path
 * states, conclusions, XY basis, root connection and part kind, plus NapkinRingIssueLevel's
 * severity strings. Members count from zero in declared order, so reordering changes their stored
 * integers and each type's default.
 */
using System.Runtime.CompilerServices;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Contours;

namespace TorviNia.Geometry.Templates.NapkinRing;

public enum NapkinRingBoxKind { Hit, Poss, Touch, PTouch }

public enum NapkinRingDomainMethod {
  SinglePose,
  SingleCenter,
  ClosedForm,
  BranchAndBound,
}

public static class NapkinRingIssueLevel {
  public const string Error = "error";
  public const string Warning = "warn";
  public const string Info = "info";
}

public enum NapkinRingRowKind { Ring, Plaque, All }

public enum NapkinRingScope { Off, Unknown, Known }

public enum NapkinRingTargetState { Ok, Off, Uncovered, Maybe, Part }

public enum NapkinRingPathState { Hit, Poss, PTouch, Touch, Clear, Out, Unknown, Off, Idle }

public enum NapkinRingPathConclusion { Ok, Touch, PossibleTouch, Unknown, Hit, Off }

public enum NapkinRingXyBasis { Nominal, Shrink, Cover }

public enum NapkinRingRootConnection { Fused, Tangent, Detached, NoOverlap, Floating }

public enum NapkinRingPartKind { Item, Glyph }
