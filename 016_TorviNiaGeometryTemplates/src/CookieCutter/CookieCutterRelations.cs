/*
 * Declares the cookie cutter's relation objects, contact, fit, sign and support classes, process
 * status, diagnostic levels and point-versus-boundary location, along with
 * CookieCutterDiagnosticCodes. The codes are constant strings, so callers compare and store the
 * short values: changing a value changes every emitted code, while renaming a constant does not.
 * Enum members count from zero, so Clear, Positive and Outside are the defaults of their types.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Clipper2Lib;
using TorviNia.Core;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

public enum CookieCutterRelationObject { Support, Obstacle, Cutter }

public enum CookieCutterContactState { Clear, Touch, PossibleTouch, Possible, Hit, Unknown }

public enum CookieCutterFitClass {
  Clear,
  Touch,
  Hit,
  Possible,
  Unconfirmed,
  Off,
  OffTouch,
  OffHit,
}

public enum CookieCutterSignClass { Positive, Negative, Zero, Mixed, Unconfirmed }

public enum CookieCutterSupportClass { Separated, Touch, Hit, Unconfirmed, Off, Unknown }

public enum CookieCutterProcessStatus { Ok, Touch, PossibleTouch, Unknown, Hit }

public enum CookieCutterDiagnosticLevel { Error, Warning, Info, Loss }

public enum CookieCutterPointLocation { Outside, OnBoundary, Inside }

public static class CookieCutterDiagnosticCodes {
  public const string OuterSelfX = "outerSelfX";
  public const string OuterMulti = "outerMulti";
  public const string OuterHoles = "outerHoles";
  public const string OuterOverlap = "outerOverlap";
  public const string Spike = "spike";
  public const string OuterNone = "outerNone";
  public const string LibMissing = "libMissing";
  public const string SrcMissing = "srcMissing";
  public const string OpenFill = "openFill";
  public const string CapJoin = "capJoin";
  public const string NoPaint = "noPaint";
}
