using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// A design item the user can pick from a list: its id, the text shown for it, an optional tag
/// and an automation id.
/// </summary>
public sealed record DesignItemPickerOption(Guid ItemId, string Title, string Detail, string Tag, string AutomationId)
{
	/// <summary>True when the optional tag has something in it worth showing.</summary>
	public bool HasTag => !string.IsNullOrEmpty(Tag);

	/// <summary>The option is shown by its title.</summary>
	public override string ToString() => Title;
}

/// <summary>
/// One part assignment on the device stand.
/// </summary>
internal sealed record DeviceStandOutputRecord(string Role, Guid ItemId, int Revision, string Geometry,
	string Fit, IReadOnlyDictionary<string, string> Members, string Time, string Action);

/// <summary>
/// One model instance placed on the device stand.
/// </summary>
internal sealed record EmbossToolOutputRecord(Guid ItemId, string Role, int InstanceVersion,
	int Revision, string Geometry, int Rule, string Pose, double Rotation, double[] Size,
	string Device, string Time, string Action);

/// <summary>One size measured against the chamber, and whether it fits.</summary>
internal sealed record EmbossToolOutputFit(string Name, double[] Size, bool Fits);

/// <summary>
/// A short status text: a head line, a body, the full text, and whether it warrants a warning.
/// </summary>
internal sealed record EmbossToolBriefText(string Head, string Body, string Full, bool Danger);
