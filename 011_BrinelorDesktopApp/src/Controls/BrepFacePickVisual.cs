/*
 * Defines a face-boundary record for viewport picking, with an optional number and label, and an
 * EventArgs type that carries one such record.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Brinelor.Desktop.App.Controls;

/// <summary>One exact immutable boundary for viewport face selection.</summary>
public sealed record BrepFacePickVisual(
    Guid ObjectId,
    string SourceFingerprint,
    string Key,
    IReadOnlyList<IReadOnlyList<Vector3>> Boundary,
    bool Selected)
{
    /// <summary>
    /// Null means no number was given.
    /// </summary>
    public int? Number { get; init; }

    /// <summary>
    /// Defaults to empty rather than null.
    /// </summary>
    public string Label { get; init; } = "";
}

public sealed class BrepFacePickedEventArgs(BrepFacePickVisual face) : EventArgs
{
    public BrepFacePickVisual Face { get; } = face;
}
