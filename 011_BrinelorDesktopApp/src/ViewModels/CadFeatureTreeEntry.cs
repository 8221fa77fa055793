/*
 * A feature-tree node record for the CAD view model, holding UI state that can change after
 * construction: editing, input expansion, state text, runtime error and localized labels. Each
 * setter method raises PropertyChanged so bound views refresh. Construction supplies the
 * contract-error flag and the inputs through init setters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record CadFeatureTreeEntry(string Id, string Name, string DependencyNames, bool Enabled, IReadOnlyList<Guid> AffectedObjectIds) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public bool IsEditing { get; private set; }
    /// <summary>
    /// Editing turns on only when nodeId equals this entry's Id; null or any other id turns it off.
    /// </summary>
    internal void SetEditing(string? nodeId) { var value = nodeId == Id; if (IsEditing == value) return; IsEditing = value; PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(IsEditing))); }
    public bool AreInputsExpanded { get; private set; }
    public bool HasInputs => Inputs.Count > 0;
    public string InputsExpandAutomationId => AutomationId + ".Inputs";
    internal void SetInputsExpanded(bool value) { if (AreInputsExpanded == value) return; AreInputsExpanded = value; PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(AreInputsExpanded))); }
    public bool HasObjectBinding => AffectedObjectIds.Count > 0;
    public Guid? OwnerObjectId { get; init; }
    /// <summary>
    /// OwnerObjectId is formatted as 32 hex digits without dashes, and a null owner formats as
    /// empty, giving "Design.FeatureTree.Node..{Id}".
    /// </summary>
    public string AutomationId => $"Design.FeatureTree.Node.{OwnerObjectId:N}.{Id}";
    public string ToggleAutomationId => $"Design.FeatureTree.Toggle.{OwnerObjectId:N}.{Id}";
    public string InspectorAutomationId => $"Design.FeatureStack.Node.{OwnerObjectId:N}.{Id}";
    public string InspectorToggleAutomationId => $"Design.FeatureStack.Toggle.{OwnerObjectId:N}.{Id}";
    public string StateText { get; private set; } = "";
    internal void SetStateText(string text) { if (StateText == text) return; StateText=text; PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(StateText))); }
    private readonly bool _contractError; private bool _runtimeError;
    /// <summary>
    /// True when either the init-time contract error or a later runtime error is set.
    /// </summary>
    public bool HasError { get => _contractError || _runtimeError; init => _contractError = value; }
    /// <summary>
    /// Any non-whitespace text sets the runtime error, while empty or whitespace text clears it.
    /// HasError is announced even when unchanged.
    /// </summary>
    internal void SetRuntimeError(string text) { _runtimeError=!string.IsNullOrWhiteSpace(text); SetStateText(text); PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(HasError))); }
    /// <summary>
    /// Keeps the constructor's name so RefreshLabels always relabels from the source, not from an
    /// already relabeled Name.
    /// </summary>
    private readonly string _sourceName = Name;
    public string Name { get; private set; } = Name;
    private IReadOnlyList<CadFeatureInputTreeEntry> _inputs = Array.Empty<CadFeatureInputTreeEntry>();
    public IReadOnlyList<CadFeatureInputTreeEntry> Inputs { get => _inputs; init => _inputs = value; }
    /// <summary>
    /// Inputs are replaced by copies whose RoleText comes from inputLabel(IsCutter), and Inputs is
    /// always announced.
    /// </summary>
    internal void RefreshLabels(Func<string,string> featureLabel, Func<bool,string> inputLabel) { var name = featureLabel(_sourceName); if (Name != name) { Name=name; PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Name))); } _inputs=_inputs.Select(input => input with{RoleText=inputLabel(input.IsCutter)}).ToArray(); PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Inputs))); }
}
