using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

/// <summary>A single-choice tab strip with an underline under the selected tab.</summary>
public class PpTabsUnderline : ListBox
{
    public PpTabsUnderline()
    {
        SelectionMode = SelectionMode.Single | SelectionMode.AlwaysSelected;
    }

    protected override Type StyleKeyOverride => typeof(ListBox);
}
