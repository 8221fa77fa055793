/*
 * Declares the Avalonia styled-property identifiers of three controls, with one partial class per
 * control. The fields are static readonly with no initializer here, so each one can be assigned
 * only once, during the static initialization of its own class, before any instance reads it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

// The styled properties of PpButton, PpIconButton and PpCheckBox (MainWindowViewModel.PpButtonControls.cs), which
// their static constructors register and their accessors read.
public sealed partial class PpButton
{
    public static readonly StyledProperty<Control?> NumericCommitScopeProperty;
    public static readonly StyledProperty<CornerRadius> FocusRingRadiusProperty;
    public static readonly StyledProperty<bool> IsLoadingProperty;
    public static readonly StyledProperty<string> LoadingTextProperty;
    public static readonly StyledProperty<string?> IconSourceProperty;
    public static readonly StyledProperty<bool> IsCompactProperty;
    /// <summary>
    /// PpButton and PpIconButton each have their own IsSelectedProperty. These are separate
    /// identifiers, so a style on one does not reach the other.
    /// </summary>
    public static readonly StyledProperty<bool> IsSelectedProperty;
    public static readonly StyledProperty<BoxShadows> BoxShadowProperty;
    public static readonly StyledProperty<TextWrapping> ContentTextWrappingProperty;
}

public sealed partial class PpIconButton
{
    public static readonly StyledProperty<PpIconButtonSize> SizeProperty;
    public static readonly StyledProperty<bool> IsSelectedProperty;
    public static readonly StyledProperty<bool> IsDangerProperty;
    public static readonly StyledProperty<string?> AutomationNameProperty;
}

public sealed partial class PpCheckBox
{
    public static readonly StyledProperty<bool> HasErrorProperty;
    public static readonly StyledProperty<string> ErrorTextProperty;
}
