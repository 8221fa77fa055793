using Brinelor.Desktop.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>One parameter field of Template Settings: the field's presentation with the parameter
/// view model that holds its value.</summary>
public sealed partial class TemplateSettingsFieldViewModel : ObservableObject
{
    public TemplateSettingsFieldViewModel(string automationPrefix, TemplateSettingsField field,
        DesignTemplateParameterViewModel parameter)
    {
        AutomationPrefix = automationPrefix;
        Field = field;
        Parameter = parameter;
    }

    public string AutomationPrefix { get; }
    public TemplateSettingsField Field { get; }
    public DesignTemplateParameterViewModel Parameter { get; }
    public string ParameterId => Field.ParameterId;
}
