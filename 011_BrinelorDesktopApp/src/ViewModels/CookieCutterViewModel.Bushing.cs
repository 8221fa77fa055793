/*
 * Declares sealed positional records that carry bushing wire shapes, fit results, text briefs,
 * print placements and output rows as data, with no behavior of their own.
 */
using System;
using System.Numerics;
using System.Collections.Generic;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Record equality compares the Points array by reference, so two shapes with equal points but
/// separate arrays are not equal.
/// </summary>
internal sealed record BushingWireShape(string Key, Vector3[] Points, bool Closed, string Label, string Tone);
internal sealed record BushingPreparedFit(string Name, IReadOnlyList<double> Size, bool Fits, bool SizeOk);
internal sealed record BushingBriefText(string Head, string Body, string Full, bool Danger);
internal sealed record BushingPrintSlot(string PoseId, System.Numerics.Matrix4x4 Rotation, Vector3 Shift, IReadOnlyList<double> Size);
/// <summary>
/// Size is an array, so equality compares references and the contents stay mutable through any
/// holder.
/// </summary>
internal sealed record CookieCutterOutputRecord(
        Guid ItemId,
        string Role,
        int InstanceVersion,
        int Revision,
        string Geometry,
        int Rule,
        string Pose,
        double Rotation,
        double[] Size,
        string Device,
        string Time,
        string Action);
