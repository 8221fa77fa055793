namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// A numeric value that is not a number: None means the snapshot holds a plain number; Empty,
/// Automatic and Inherited are what blank text means when the editor allows it.
/// </summary>
public enum NumericSpecialValue
{
    None,
    Mixed,
    Empty,
    Automatic,
    Inherited
}

/// <summary>Why a numeric draft was refused by NumericEditSession.</summary>
public enum NumericValidationCode
{
    Invalid,
    InvalidRange,
    OutOfRange,
    NotInteger,
    NotAllowed,
    Overflow
}

/// <summary>How a numeric editor can put back the value it had when focus arrived.</summary>
public enum NumericRestoreCapability
{
    None,
    Scalar,
    HostSnapshot
}

/// <summary>
/// A host's token for undoing a numeric edit: valid while IsCurrent, and RestoreAsync puts the
/// captured state back.
/// </summary>
public interface INumericRestorePoint
{
    bool IsCurrent { get; }

    Task<NumericRestoreResult> RestoreAsync(CancellationToken cancellationToken);
}

/// <summary>A numeric field a scope can validate and commit together with its siblings.</summary>
public interface IPpNumericEditor
{
    bool HasUncommittedText { get; }

    bool ValidateDraft();

    bool TryCommit();

    void CancelEdit();
}

/// <summary>Where a numeric editor shows its restore-original action.</summary>
public enum NumericRestoreLayout
{
    PopupRow,
    Inline
}

/// <summary>Where the adjustment popup sits: below the field, or beside it on the left when it fits.</summary>
public enum NumericAdjustmentPlacement
{
    Below,
    Beside
}
