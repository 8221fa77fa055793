/*
 * Holds one editable row for an imported path. The constructor chooses the role options by whether
 * the path is closed: solid, hole, stroke and off, or only stroke and off. It takes each label
 * from the optional override map or from the localized texts, and it clamps the stroke width.
 * Later changes to the role or the width go to the owner through the changed callback. Automation
 * ids are built from the prefix and the path id.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class DoorSignPathRowViewModel : ObservableObject
{
    private readonly Action<DoorSignPathRowViewModel> _changed;
    private readonly string _prefix;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsStroke))] private DoorSignRoleOption _selectedRole;
    [ObservableProperty] private double _strokeWidth;
    private readonly string? _deleteLabel;
    /// <summary>
    /// Stays true until the constructor finishes, and while it is set the change hooks below do not
    /// call the owner's callback.
    /// </summary>
    private bool _loading = true;
    public DoorSignPathRowViewModel(string id,string name,string detail,bool closed,string role,double strokeWidth,Action<DoorSignPathRowViewModel> changed,ICommand delete,string prefix="Design.DoorSign",IReadOnlyDictionary<string,string>? roleLabels=null,string? deleteLabel=null)
    {
        Id=id;Name=name;Detail=detail;_changed=changed;DeleteCommand=delete;_prefix=prefix;_deleteLabel=deleteLabel;
        // A caller-supplied label for the role wins, and the localized text for the key is used
        // only when the map is null or lacks that role.
        string Text(string role,string key)=>roleLabels?.GetValueOrDefault(role) ?? ControlLanguageSubscription.ResolveTexts()[key];
        RoleOptions=closed?
            [new("solid",Text("solid","Design.SvgImport.Role.Solid")),new("hole",Text("hole","Template.Pattern.RoleHole")),new("stroke",Text("stroke","Design.SvgImport.Role.Stroke")),new("off",Text("off","Design.SvgImport.Role.Off"))]:
            [new("stroke",Text("stroke","Design.SvgImport.Role.Stroke")),new("off",Text("off","Design.SvgImport.Role.Off"))];
        // First throws if the role is not among this path's options, such as "hole" on an open
        // path. A width below 0.2 is raised to 0.2, so 0 becomes 0.2.
        _selectedRole=RoleOptions.First(o=>o.Value==role);_strokeWidth=Math.Max(.2,strokeWidth);_loading=false;
    }
    public string Id { get; }
    public string Name { get; }
    public string Detail { get; }
    public IReadOnlyList<DoorSignRoleOption> RoleOptions { get; }
    public bool IsStroke => SelectedRole.Value == "stroke";
    public ICommand DeleteCommand { get; }
    public string DeleteLabel => _deleteLabel
        ?? ControlLanguageSubscription.ResolveTexts().Format(
            "Design.SvgImport.DeleteName",
            Name);
    /// <summary>
    /// Each id is prefix + ".Import.Path." + Id plus a suffix, so a path with id p3 gets
    /// Design.DoorSign.Import.Path.p3.Role for its role box.
    /// </summary>
    public string CardAutomationId => _prefix+".Import.Path."+Id;
    public string RoleAutomationId => _prefix+".Import.Path."+Id+".Role";
    public string WidthAutomationId => _prefix+".Import.Path."+Id+".Width";
    public string DeleteAutomationId => _prefix+".Import.Path."+Id+".Delete";
    partial void OnSelectedRoleChanged(DoorSignRoleOption value){if(!_loading)_changed(this);}
    partial void OnStrokeWidthChanged(double value){if(!_loading)_changed(this);}
}

/// <summary>
/// ToString returns Label, so a control that shows the item as text shows the label rather than the
/// value.
/// </summary>
public sealed record DoorSignRoleOption(string Value,string Label){public override string ToString()=>Label;}
