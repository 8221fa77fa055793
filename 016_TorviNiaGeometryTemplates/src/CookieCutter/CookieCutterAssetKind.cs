/*
 * Four cookie-cutter asset kinds; Parametric, numbered zero, is the default.
 */
using System.Numerics;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

public enum CookieCutterAssetKind {
  Parametric,
  AppOuter,
  Original,
  AppSet,
}
