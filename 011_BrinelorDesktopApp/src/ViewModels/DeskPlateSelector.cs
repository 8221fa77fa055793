/*
 * Wraps a bound select control. The host refreshes it with Show, and the user's picks are reported
 * as option keys through the changed callback. The _showing flag separates the two paths, so a
 * selection set by Show is never echoed back as a user change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>An option inside a desk-plate selector.</summary>
public sealed record DeskPlateSelectorOption(string Key, string Label, bool IsStale = false)
{
	public override string ToString() => Label;
}

/// <summary>A select control on the desk plate.</summary>
public sealed partial class DeskPlateSelector(string automationId, string name, Action<string> changed) : ObservableObject
{
	public string AutomationId { get; } = automationId;

	public void Show(IReadOnlyList<DeskPlateSelectorOption> options, string key, string name)
	{
		// The flag covers the whole update. The finally block clears it even if a setter throws,
		// so later user picks still reach the callback.
		this._showing = true;
		try
		{
			this.Name = name;
			// Selected is cleared before Options is replaced, so the selection never points at an
			// option missing from the new list.
			if (!this.Options.SequenceEqual(options))
			{
				this.Selected = null;
				this.Options = options;
			}
			// A key that is absent yields null and clears the selection. For example, key "b" with
			// options "a" and "b" selects "b".
			var selected = this.Options.FirstOrDefault(o => o.Key == key);
			if (selected != this.Selected)
				this.Selected = selected;
		}
		finally
		{
			this._showing = false;
		}
	}

	partial void OnSelectedChanged(DeskPlateSelectorOption? value)
	{
		// Stale options can be selected but are never reported.
		if (this._showing || value is null || value.IsStale)
			return;
		changed(value.Key);
	}

	readonly Action<string> changed = changed;
	bool _showing;

	[ObservableProperty]
	string _name = name;

	[ObservableProperty]
	IReadOnlyList<DeskPlateSelectorOption> _options = [];

	[ObservableProperty]
	DeskPlateSelectorOption? _selected;

	[ObservableProperty]
	bool _isEnabled = true;
}
