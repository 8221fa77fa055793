using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// The derived face a path's stroked ring borders: how the ring relates to the face,
/// where it sits when known, and the index of its stroke.
/// Post-level data, no layer reference.
/// </summary>
public sealed record StencilPathFace(
    StencilFaceRelation Relation,
    TorviNia.Core.Templates.CookieCutterPoint? At,
    int Stroke);
