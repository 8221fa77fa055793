using System.Security.Cryptography;
using System.Text.Json;
using ClipperLib = Clipper2Lib;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.FlowerFrog;

/// <summary>A cut plane used by the FlowerFrog generator.</summary>
public sealed record FlowerFrogSectionPlane(
    string Id,
    CadVector3 Normal,
    double D,
    bool Horizontal,
    double At);
