/*
 * Six pattern-coaster primitive kinds; Circle, numbered zero, is the default.
 */
using System.IO.Compression;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Contours;

namespace TorviNia.Geometry.Templates.PatternCoaster;

public enum PcKind { Circle, Ann, RRect, Poly, Dif, Reg }
