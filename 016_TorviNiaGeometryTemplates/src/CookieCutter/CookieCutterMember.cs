/*
 * Two cookie-cutter members; Cutter, numbered zero, is the default.
 */
namespace TorviNia.Geometry.Templates.CookieCutter;

public enum CookieCutterMember { Cutter, Stamp }
