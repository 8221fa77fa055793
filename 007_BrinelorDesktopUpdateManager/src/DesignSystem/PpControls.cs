using Avalonia.Controls;

namespace Brinelor.Desktop.DesignSystem.Controls;

/// <summary>The design system's button; its look comes from the Pp.Theme.* control theme it is given.</summary>
public class PpButton : Button
{
    protected override Type StyleKeyOverride => typeof(Button);
}

/// <summary>The design system's progress bar; its look comes from the Pp.Theme.* control theme it is given.</summary>
public class PpProgressBar : ProgressBar
{
    protected override Type StyleKeyOverride => typeof(ProgressBar);
}
