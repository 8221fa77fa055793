namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Style of a notice or banner. Info is the default (0) and Warning is 1: callers cast a "warn"
/// level to 1 and everything else to 0.
/// </summary>
public enum PpNoticeKind
{
    Info,
    Warning,
    Danger,
    Success
}

/// <summary>Colour role of a badge, step marker, toast or status row.</summary>
public enum PpSemanticTone
{
    Neutral,
    Brand,
    Info,
    Notice,
    Success,
    Warning,
    Danger
}

/// <summary>Notice style of the sign-in dialog; LoginDialogContent maps it onto PpNoticeKind.</summary>
public enum PpLoginNoticeKind
{
    Info,
    Warning,
    Danger
}

/// <summary>State of a workbench notice card; each state but Information sets a pseudo-class.</summary>
public enum PpWorkbenchNoticeState
{
    Information,
    Running,
    Completed,
    Failed,
    Stale
}

/// <summary>State of the home page's continue-project card; one pseudo-class per member.</summary>
public enum PpContinueProjectState
{
    Available,
    Empty,
    Missing
}

/// <summary>State of the home page's current-print card; one pseudo-class per member.</summary>
public enum PpCurrentPrintState
{
    Idle,
    Printing,
    Paused,
    Offline
}

/// <summary>State of one wizard or step-indicator step.</summary>
public enum PpWizardStepState
{
    Upcoming,
    Current,
    Completed
}

/// <summary>Look of a dialog: Danger dialogs style their confirm button as destructive.</summary>
public enum PpDialogKind
{
    Normal,
    Danger
}

/// <summary>How a PpCard reacts to activation: Static cards are display-only.</summary>
public enum PpCardKind
{
    Static,
    Functional,
    Navigational,
    Selectable
}

/// <summary>Square size of a PpIconButton in pixels; each sets a ":sizeNN" pseudo-class.</summary>
public enum PpIconButtonSize
{
    Default32,
    Compact28,
    Inline24
}
