/*
 * Declares immutable record types for per-path results: a full row with interval lists, flags,
 * error values, a nominal path and a certificate, a shorter row with string status fields and an
 * optional gap, and a named interval list.
 */
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>
/// Record equality compares the list members by reference, not by their contents.
/// </summary>
public sealed record PhotoPlaquePathRow(
    string Name,
    string Kind,
    string PartId,
    PhotoPlaqueBox? Box,
    bool Unknown,
    string? Why,
    IReadOnlyList<PhotoPlaqueInterval> Hit,
    IReadOnlyList<PhotoPlaqueInterval> Poss,
    IReadOnlyList<PhotoPlaqueInterval> Touch,
    IReadOnlyList<PhotoPlaqueInterval> PTouch,
    IReadOnlyList<PhotoPlaqueInterval> TouchX,
    bool Seat,
    bool Land,
    IReadOnlyList<double> Error,
    PhotoPlaqueNominalPath Nominal,
    PhotoPlaqueCertificate Cert);

public sealed record PhotoPlaquePathAtRow(
    string Name,
    string Kind,
    string St,
    string? Why,
    IReadOnlyList<double> Error,
    string Nom,
    double? Gap);

public sealed record PhotoPlaqueAway(string Name, IReadOnlyList<PhotoPlaqueInterval> Intervals);
