/*
 * Declares the discrete value sets for the bearing-housing template, from output mode and
 * reference shapes to bore zones, path classes, check layers and check states. It also declares
 * three severity strings in BearingHousingIssueLevel. No member has an explicit number, so members
 * count from zero in listed order. Reordering or inserting a member changes every later integer
 * value and changes what default(T) returns.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BearingHousing;

public enum BearingHousingOutputMode { Edit, Recommended }

public enum BearingHousingReferenceShape { Cylinder, Tube, HexPrism, Box }
public enum BearingHousingPrimitiveKind { Disk, Hexagon, Annulus }

public enum BearingHousingCellAxis { Y, Z }

public enum BearingHousingStopFace { Rear, Front }
public enum BearingHousingCoaxial { None, Axial, Radial, Cap, Retainer }
public enum BearingHousingContactKind { None, Line, Face }
public enum BearingHousingMotionAxis { X, Y, Z }
public enum BearingHousingBoreZone { Shoulder, ShoulderChamfer, Seat, Lip, Entry, FrontShoulderChamfer, FrontShoulder }
public enum BearingHousingPathClass { Idle, Sep, Touch, Part, Near, Press, Pen }

public static class BearingHousingIssueLevel {
  public const string Error = "error";
  public const string Warn = "warn";
  public const string Info = "info";
}

public enum BearingHousingCheckLayer { G, F, P, S, M, J, R }
public enum BearingHousingCheckState { Ok, Fail, Warn, Info, Unknown }

public enum BearingHousingPathStepKind { Bearing, Member, Screw, Nut }
public enum BearingHousingToolState { Ok, Near, Bad, Unknown }
public enum BearingHousingHardwareKind { Screw, Nut }
