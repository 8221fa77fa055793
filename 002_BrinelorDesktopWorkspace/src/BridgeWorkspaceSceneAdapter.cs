/*
 * Declares immutable records holding per-object mesh data, transform, selection and colour
 * settings, plus single preview triangles and coloured triangle groups, for a workspace scene.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed record WorkspacePreviewTriangle(WorkspacePoint3 First, WorkspacePoint3 Second, WorkspacePoint3 Third, int ObjectIndex, bool Selected, int TriangleIndex = -1, string BaseColorHex = null, double Opacity = 1, bool IsGuide = false);

/// <summary>
/// Opacity defaults to 1, while BaseColorHex and PostTransform default to null when not given.
/// </summary>
public sealed record WorkspaceRenderMesh(Guid ObjectId, string Name, CadMeshData Mesh, ModelBounds SourceBounds, ModelTransformState Transform, bool Selected, string BaseColorHex = null, double Opacity = 1, bool IsGuide = false, Matrix4x4? PostTransform = null)
{
    public bool IsLooseHole { get; init; }

    public bool IsHoleGuide { get; init; }

    public IReadOnlyList<int> AccentTriangles { get; init; }

    public string AccentColorHex { get; init; }

    public IReadOnlyList<WorkspaceAccentLayer> AccentLayers { get; init; }
}

/// <summary>
/// Pairs one colour hex string with a list of triangle indices; a mesh can hold several of these in
/// AccentLayers.
/// </summary>
public sealed record WorkspaceAccentLayer(IReadOnlyList<int> Triangles, string ColorHex);
