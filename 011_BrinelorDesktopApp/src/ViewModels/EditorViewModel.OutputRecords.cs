/*
 * Declares positional records: a CAD choice with id, label and text, plus three output records
 * sharing item, version, geometry, pose, size, time and action fields.
 */
using System;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record CadRecordChoice(string Id, string Label, string Text);

/// <summary>
/// Size is an array, so record equality compares it by reference, not by element.
/// </summary>
internal sealed record PlantClipOutputRecord(Guid ItemId, string Role, int InstanceVersion, int Revision, string Geometry, int Rule, string Pose, double[] Size, string Device, string Time, string Action);

internal sealed record PlanterOutputRecord(Guid ItemId, string Role, int InstanceVersion, int Revision, string Geometry, int Rule, string Pose, double[] Size, string Device, string Time, string Action);

/// <summary>
/// Same fields as the two records above except Device.
/// </summary>
internal sealed record PlantLabelOutputRecord(Guid ItemId, string Role, int InstanceVersion, int Revision, string Geometry, int Rule, string Pose, double[] Size, string Time, string Action);
