/*
 * Declares two immutable records that carry nameplate mesh edit data; they hold values only, with
 * no behaviour beyond record-generated members.
 */
using System.Buffers;
using System.Buffers.Binary;
using Clipper2Lib;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates;

/// <summary>
/// Pairs a face index with a neighbouring face index and four points, plus a flag and an offset.
/// </summary>
internal sealed record NameplateTriangulationChange(
    int Face,
    int Neighbor,
    CadVector3 A,
    CadVector3 B,
    CadVector3 C,
    CadVector3 D,
    bool ReversedNeedle,
    double PlaneOffset);

/// <summary>
/// Before and After are jagged arrays, so record equality compares them by reference; MovedFrom and
/// MovedTo default to null when omitted.
/// </summary>
internal sealed record NameplateLocalRemesh(
    string Kind,
    CadVector3[][] Before,
    CadVector3[][] After,
    double Displacement,
    CadVector3? MovedFrom = null,
    CadVector3? MovedTo = null);
