namespace Brinelor.Desktop.Workspace;

public enum WorkspaceCheckStatus
{
    /// <summary>
    /// CheckFailed and ResourceInsufficient are distinct from Failed, a check that ran and found
    /// problems.
    /// </summary>
    Pending, Checking, Passed, Failed, ResourceInsufficient, CheckFailed
}
