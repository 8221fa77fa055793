/*
 * Wraps one CadExplosionStep as an editable list row. The constructor builds number fields from
 * the step. Any operation other than translation gets a single angle field, and a translation gets
 * X, Y and Z fields; a duration field is added either way. Every change in a field re-raises
 * IsDirty. Display strings read the localization service held in _texts, and RefreshLanguage
 * replaces that service and re-raises the text properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record AssemblySourceChoice(Guid Id, string Name);

public sealed partial class AssemblyStepRow : ObservableObject
{
    private readonly IReadOnlyList<AssemblyNumberField> _fields;
    private readonly int _index;
    private Brinelor.Desktop.Localization.IDesktopLocalizationService _texts = Brinelor.Desktop.App.Services.ControlLanguageSubscription.ResolveTexts();

    /// <summary>
    /// Source must be set before the fields are built, because their automation prefix reads
    /// AutomationId, which reads Source.Id.
    /// </summary>
    public AssemblyStepRow(CadExplosionStep step, long revision, int index)
    {
        Source = step;
        Revision = revision;
        _name = step.Name;
        _index = index;
        _fields = step.Operation != CadExplosionOperation.Translation
            ? [Field("ANGLE", "°", step.AngleDegrees)]
            : [Field("X", "mm", step.Translation.X), Field("Y", "mm", step.Translation.Y), Field("Z", "mm", step.Translation.Z)];
        // Unlike the motion fields, the duration field takes a separate localization key instead
        // of repeating its short key.
        Duration = new("DURATION", "Design.Assembly.Ui.Duration", "s", step.DurationSeconds) { AutomationPrefix = AutomationId + "." };
        foreach (var field in _fields.Append(Duration)) field.PropertyChanged += (_, _) => OnPropertyChanged(nameof(IsDirty));

        AssemblyNumberField Field(string key, string unit, double value) => new(key, key, unit, value) { AutomationPrefix = AutomationId + "." };
    }
    public void RefreshLanguage(IDesktopLocalizationService texts)
    {
        _texts = texts;
        foreach (var field in _fields.Append(Duration)) field.RefreshLanguage(texts);

        // These properties read _texts, so they are re-raised after the service changes.
        foreach (var property in new[] { nameof(Label), nameof(TargetSummary), nameof(MotionSummary), nameof(NameLabel), nameof(DragLabel) })
            OnPropertyChanged(property);
    }

    public CadExplosionStep Source { get; }
    public long Revision { get; }
    public Guid Id => Source.Id;
    /// <summary>
    /// Shows a one-based position: index 0 with three targets formats as 1 and 3.
    /// </summary>
    public string Label => _texts.Format("Design.Assembly.Ui.StepLabel", _index + 1, Source.Targets.Count);
    public string TargetSummary => _texts.Format("Design.Assembly.Ui.Detail.Targets", TargetNames, Source.Targets.Count);
    public string TargetNames { get; init; } = "";
    public string MotionSummary => Source.Operation != CadExplosionOperation.Translation
        ? _texts.Format("Design.Assembly.Ui.MotionRotation", Source.AngleDegrees, Source.AxisDirection.X, Source.AxisDirection.Y, Source.AxisDirection.Z)
        : _texts.Format("Design.Assembly.Ui.MotionTranslation", Source.Translation.X, Source.Translation.Y, Source.Translation.Z);
    /// <summary>
    /// An angle row always offers its one field. A translation offers the single nonzero axis: (0,
    /// 5, 0) gives Y, while (5, 5, 0) or (0, 0, 0) gives null.
    /// </summary>
    public AssemblyNumberField? QuickField => _fields.Count == 1 ? _fields[0] : _fields.Count(item => item.Value != 0) == 1 ? _fields.Single(item => item.Value != 0) : null;
    public bool HasQuickField => QuickField is not null;
    /// <summary>
    /// Keeps the text before the first '·' in the label, or the whole trimmed label if there is
    /// none.
    /// </summary>
    public string OrderText => Label.Split('·')[0].Trim();
    public string AutomationId => "Design.Assembly.StepRow." + Id.ToString("N");
    public string NameAutomationId => AutomationId + ".Name";
    public string NameInputAutomationId => NameAutomationId + ".Input";
    public string DragAutomationId => AutomationId + ".Drag";
    public IReadOnlyList<AssemblyNumberField> Fields => _fields;
    public AssemblyNumberField Duration { get; }
    public string NameLabel => _texts["Design.Assembly.Ui.StepName"];
    public string DragLabel => _texts["Design.Assembly.Ui.Drag"];
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isPlaybackCurrent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private string _name;

    /// <summary>
    /// Each field is matched to its source value by key, and any key other than X, Y or Z is
    /// compared to AngleDegrees; all comparisons are exact.
    /// </summary>
    public bool IsDirty => Name != Source.Name || Duration.HasUncommittedInput || Duration.Value != Source.DurationSeconds
        || _fields.Any(f => f.HasUncommittedInput || f.Value != (f.Key == "X" ? Source.Translation.X : f.Key == "Y" ? Source.Translation.Y : f.Key == "Z" ? Source.Translation.Z : Source.AngleDegrees));
}
