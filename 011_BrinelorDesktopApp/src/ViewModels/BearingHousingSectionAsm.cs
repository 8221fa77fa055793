/*
 * Immutable records that hold bearing housing section data: bars spanning T0 to T1 on a given
 * layer, named section planes, part regions with a derived area, and print slot placements made of
 * a rotation, shift, size and center X.
 */
using Clipper2Lib;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

internal readonly record struct BearingHousingBar(
    string Step,
    int Index,
    int Layer,
    double T0,
    double T1,
    BearingHousingPathClass Class,
    bool Narrow);

internal sealed record BearingHousingSectionPlane(
    string Id,
    string Kind,
    double Value);

internal sealed record BearingHousingSectionPart(
    string Key,
    string Name,
    bool Printed,
    Paths64 Region) {
    /// <summary>
    /// Area is recomputed from Region on every read and is never stored, so repeated reads of a
    /// large Region repeat the work.
    /// </summary>
    public double Area => CookieCutterPlanar.Area(Region);
}

internal sealed record BearingHousingPrintSlot(
    string Role,
    string PoseId,
    System.Numerics.Matrix4x4 Rotation,
    System.Numerics.Vector3 Shift,
    IReadOnlyList<double> Size,
    double CenterX);
