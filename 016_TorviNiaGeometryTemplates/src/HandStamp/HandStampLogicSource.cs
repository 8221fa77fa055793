/*
 * Declares the hand stamp's diagnostic levels, contact and gap classes, path conclusions, layer
 * kinds, section tones, text-line states and XY basis, plus two tables of string codes.
 * HandStampDiagnosticCodes covers outline, face, text and ink problems. HandStampModelCodes covers
 * handle, flange, hole, bearing and thread checks. Enum members count from zero, so Error, Clear
 * and HandleGrip are the defaults of their types.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Security.Cryptography;
using Clipper2Lib;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Contours;
using TorviNia.Geometry.Templates.EmbossTool;

namespace TorviNia.Geometry.Templates.HandStamp;

public enum HandStampDiagnosticLevel { Error, Warning, Info }

public enum HandStampContactState { Clear, Touch, PossibleTouch, Possible, Hit, Unknown, Off }

public enum HandStampGapClass { Separated, Touch, PossibleTouch, Unconfirmed, Penetrating }

public enum HandStampPathConclusion { Ok, Touch, PossibleTouch, Unknown, Hit, Off }

public enum HandStampLayerKind {
  HandleGrip,
  HandleTransition,
  HandleRoot,
  Base,
  WorkFace,
  FixtureRaise,
  HandleCone,
  HandleFlange,
  HandleStud,
  BaseHole,
  BaseHoleChamfer,
}

public enum HandStampSectionTone { WorkFace, Base, Handle, Fixture }

public enum HandStampTextLineState { Off, Empty, Pending, Missing, NoInk, Ok }

public enum HandStampXyBasis { Nominal, Shrink, Cover }

/// <summary>
/// The first eight values are the same strings as in CookieCutterDiagnosticCodes, so a code string
/// alone does not show which table it came from. Consumers see the string values, not the constant
/// names.
/// </summary>
public static class HandStampDiagnosticCodes {
  public const string OuterSelfX = "outerSelfX";
  public const string OuterMulti = "outerMulti";
  public const string OuterHoles = "outerHoles";
  public const string OuterOverlap = "outerOverlap";
  public const string Spike = "spike";
  public const string OuterNone = "outerNone";
  public const string LibMissing = "libMissing";
  public const string SrcMissing = "srcMissing";
  public const string FaceNone = "faceNone";
  public const string FaceSplit = "faceSplit";
  public const string BorderCollapse = "borderCollapse";
  public const string AreaNone = "areaNone";
  public const string GlyphMissing = "glyphMissing";
  /// <summary>
  /// The name and value differ in spelling here: the emitted string is "txtLong", so any match on
  /// the string must use that form.
  /// </summary>
  public const string TextTooLong = "txtLong";
  public const string TextEmpty = "textEmpty";
  public const string ArtOverlap = "artOverlap";
  public const string ContentOut = "contentOut";
  public const string LineThin = "lineThin";
  public const string InkThin = "inkThin";
  public const string InkNeck = "inkNeck";
  public const string InkIsland = "inkIsland";
  public const string FaceEmpty = "faceEmpty";
  public const string SolidFace = "solidFace";
  public const string BlankFace = "blankFace";
  public const string BlankSolid = "blankSolid";
}

public static class HandStampModelCodes {
  public const string HandleOff = "handleOff";
  public const string HandleEdge = "handleEdge";
  public const string ContactMismatch = "contactMismatch";
  public const string FlangeOff = "flangeOff";
  public const string FlangeEdge = "flangeEdge";
  public const string FlangeTall = "flangeTall";
  public const string HoleThin = "holeThin";
  public const string BearingNarrow = "bearingNarrow";
  public const string ThreadFit = "threadFit";
}
