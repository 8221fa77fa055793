/*
 * Positional records hold output data for photo plaques and picture frames: per-item records with
 * geometry, pose, size and action, and fit records that pair a name and size with a flag.
 */
using System;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Record equality compares the Size array by reference, not by its contents.
/// </summary>
internal sealed record PhotoPlaqueOutputRecord(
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

internal sealed record PhotoPlaqueOutputFit(string Name, double[] Size, bool Fits);

/// <summary>
/// Same fields as the plaque record, minus Rotation.
/// </summary>
internal sealed record PictureFrameOutputRecord(
    Guid ItemId,
    string Role,
    int InstanceVersion,
    int Revision,
    string Geometry,
    int Rule,
    string Pose,
    double[] Size,
    string Device,
    string Time,
    string Action);

internal sealed record PictureFrameOutputFit(string Name, double[] Size, bool Fits);
