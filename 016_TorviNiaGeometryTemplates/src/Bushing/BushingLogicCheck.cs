/*
 * Declares the bushing template's value sets for check and readback states, output mode, reference
 * shapes, path relations, stop kinds, path classes and outcomes, step kinds and threshold
 * comparison operators, plus BushingIssueLevel's severity strings. Members count from zero, so
 * default(T) is each type's first member.
 */
namespace TorviNia.Geometry.Templates.Bushing;

public static class BushingIssueLevel {
  public const string Error = "error";
  public const string Warn = "warn";
  public const string Info = "info";
}

public enum BushingCheckState { Ok, Fail }

public enum BushingOutputMode { Edit, Recommended }

public enum BushingReadbackSource { Mesh, Stl }
public enum BushingReadbackState { Ok, Unconfirmed, Bad }

public enum BushingReferenceShape { Cylinder, Tube, AxisLine }

public enum BushingPathRelationKind { ShaftBore, SleeveMountBore, FlangeMountFace, ShaftMountBore }

public enum BushingStopKind { Contact, Gap, SepBack, Back, Pen, NoRing, Narrow, Unknown }

public enum BushingPathClass { Idle, Sep, Touch, Part, Near, Press, Unres, Pen }

public enum BushingThresholdOp { Less, LessOrEqual, Greater, GreaterOrEqual }

public enum BushingPathStepKind { Mount, Shaft }

public enum BushingPathOutcome { NotChecked, Unresolved, Partial, CheckedWithFindings, CheckedClear }
