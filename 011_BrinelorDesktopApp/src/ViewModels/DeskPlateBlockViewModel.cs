/*
 * Holds the content of one desk-plate block as observable properties for view binding. Most
 * properties are generated from the marked fields. The Has flags are derived from those properties
 * and are raised in one of two ways: by the partial change hooks or by NotifyPropertyChangedFor on
 * the field. Notices, Chips and Actions have hand-written setters that may keep the current list
 * and raise nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>One declared block of a desk plate.</summary>
/// <remarks>
/// Setting a collection whose contents have not changed keeps the current instance, and chips and
/// actions may keep the rows already shown, so bound views are not rebuilt on every update.
/// </remarks>
public sealed partial class DeskPlateBlockViewModel : ObservableObject
{
	public DeskPlateBlockViewModel(string id)
	{
		// Every list starts empty and both strings start as "". As a result, every Has flag begins
		// false and never has to handle null.
		Id = id;
		_caption = "";
		_notices = [];
		_lines = [];
		_statuses = [];
		_members = [];
		_chips = [];
		_actions = [];
		_figureCaption = "";
		_images = [];
		_numbers = [];
	}

	public string Id { get; }

	public IReadOnlyList<DeskPlateNotice> Notices
	{
		get => this._notices;
		set
		{
			// SequenceEqual compares the lists element by element using default equality. Equal
			// contents leave the old instance in place, and no PropertyChanged is raised.
			if (this._notices.SequenceEqual(value))
				return;
			this.SetProperty(ref _notices, value);
		}
	}

	public IReadOnlyList<DeskPlateChip> Chips
	{
		get => this._chips;
		set
		{
			// If TryKeep returns true, the current list stays and there is no notification.
			// Otherwise SetProperty swaps the list and notifies.
			if (DeskPlateChip.TryKeep(this._chips, value))
				return;
			this.SetProperty(ref _chips, value);
		}
	}

	public IReadOnlyList<DeskPlateAction> Actions
	{
		get => this._actions;
		set
		{
			if (DeskPlateAction.TryKeep(this._actions, value))
				return;
			this.SetProperty(ref _actions, value);
		}
	}

	/// <summary>
	/// HasImages and HasNumbers are raised by attributes on their fields. The other flags rely on
	/// the partial OnChanged hooks below.
	/// </summary>
	public bool HasImages => this.Images.Count > 0;

	public bool HasFigure => this.Figure != null;

	public bool HasLines => this.Lines.Count > 0;

	/// <summary>
	/// Reads Length, so Caption is expected to be non-null.
	/// </summary>
	public bool HasCaption => this.Caption.Length > 0;

	public bool HasNumbers => this.Numbers.Count > 0;

	public bool HasProgress => this.Progress != null;

	public bool HasSelector => this.Selector != null;

	/// <summary>
	/// For example, changing Caption from "" to "Load" also raises HasCaption, which now reads
	/// true.
	/// </summary>
	partial void OnCaptionChanged(string value) => this.OnPropertyChanged(nameof(HasCaption));

	partial void OnLinesChanged(IReadOnlyList<DeskPlateLine> value) => this.OnPropertyChanged(nameof(HasLines));

	partial void OnFigureChanged(Geometry? value) => this.OnPropertyChanged(nameof(HasFigure));

	partial void OnProgressChanged(DeskPlateProgress? value) => this.OnPropertyChanged(nameof(HasProgress));

	partial void OnSelectorChanged(DeskPlateSelector? value) => this.OnPropertyChanged(nameof(HasSelector));

	[ObservableProperty]
	string _caption;

	IReadOnlyList<DeskPlateNotice> _notices;

	[ObservableProperty]
	IReadOnlyList<DeskPlateLine> _lines;

	[ObservableProperty]
	IReadOnlyList<DeskPlateStatusRow> _statuses;

	[ObservableProperty]
	IReadOnlyList<DeskPlateMemberRow> _members;

	IReadOnlyList<DeskPlateChip> _chips;

	IReadOnlyList<DeskPlateAction> _actions;

	/// <summary>
	/// Only Figure drives HasFigure. The accent, danger, warning, notice and muted geometries have
	/// no flag.
	/// </summary>
	[ObservableProperty]
	Geometry? _figure;

	[ObservableProperty]
	Geometry? _figureAccent;

	[ObservableProperty]
	Geometry? _figureDanger;

	[ObservableProperty]
	Geometry? _figureWarning;

	[ObservableProperty]
	Geometry? _figureNotice;

	[ObservableProperty]
	Geometry? _figureMuted;

	[ObservableProperty]
	string _figureCaption;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasImages))]
	IReadOnlyList<DeskPlateImage> _images;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasNumbers))]
	IReadOnlyList<DeskPlateNumber> _numbers;

	[ObservableProperty]
	DeskPlateProgress? _progress;

	[ObservableProperty]
	DeskPlateSelector? _selector;
}
