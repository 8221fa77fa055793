namespace Brinelor.Desktop.App.ViewModels;

/// <summary>How much a CAD output finding holds the output back.</summary>
public enum CadOutputFindingSeverity
{
    Warning,
    Blocking
}

/// <summary>Whether a slice source still matches the open CAD project: the same source, changed
/// since, or not checkable yet because another project is open.</summary>
public enum CadSliceSourceState
{
    Current,
    Changed,
    Pending
}
