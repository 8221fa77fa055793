using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

/// <summary>The design system's drop-down select; without its own theme it looks like a ComboBox.</summary>
public class PpSelectBox : ComboBox
{
    protected override Type StyleKeyOverride => typeof(ComboBox);
}
