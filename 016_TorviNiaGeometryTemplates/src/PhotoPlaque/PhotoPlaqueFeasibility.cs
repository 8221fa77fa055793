using System.Collections.Generic;
using TorviNia.Core;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>One model face that touches the candidate frame envelope.</summary>
public sealed record PhotoPlaqueContactPatch(
    string Face,
    string FaceName,
    double Area,
    string Plane);

/// <summary>One contact pair and the resulting contact patches.</summary>
public sealed record PhotoPlaqueFitPair(
    string Id,
    string Name,
    double S,
    string Rel,
    string WhoId,
    string Who,
    PhotoPlaqueBox Box,
    IReadOnlyList<PhotoPlaqueContactPatch> Patches);

/// <summary>The candidate's outer clearance envelope: length, thickness and an optional cover clearance.</summary>
public sealed record PhotoPlaqueFitClearance(
    double Len,
    double Thk,
    double? Cover);

/// <summary>The candidate's image-opening occlusion geometry; Win and Side are optional.</summary>
public sealed record PhotoPlaqueOcclusion(
    double Front,
    double Back,
    double Img,
    double? Win = null,
    double? Side = null);
