/*
 * Section plane given as a normal and an offset; deserializing rejects unknown JSON members.
 */
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Cad;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DesktopCadBrepSectionPlane(double[] Normal, double Offset);
