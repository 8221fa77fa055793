/*
 * Declares layer kinds, phase ids and fit statuses; members count from zero, so CutterEdge, Cut
 * and Clear are defaults.
 */
using System.Numerics;
using TorviNia.Core;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

public enum CookieCutterLayerKind {
  CutterEdge,
  CutterWall,
  CutterGrip,
  StampRelief,
  StampBase,
  StampRoot,
  StampHandle,
}

public enum CookieCutterPhaseId { Cut, Stamp, StampUp, CutUp }

public enum CookieCutterFitStatus { Clear, Touch, Hit, Possible, Unconfirmed, Off }
