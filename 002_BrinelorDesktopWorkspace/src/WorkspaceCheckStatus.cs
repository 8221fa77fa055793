namespace Brinelor.Desktop.Workspace;

public enum WorkspaceCheckStatus
{
    /// <summary>
    /// CheckFailed and ResourceInsufficient are distinct from Failed, a check that ran and found
    /// problems.
    /// </summary>
    Pending, Checking, Passed, Failed, ResourceInsufficient, CheckFailed,
    // Names part 011 uses: Unknown is "no current result" (a check was scheduled, interrupted or
    // cancelled), apart from Pending, "nothing to check yet"; ExportFailed is a failed export of
    // the slice input, apart from CheckFailed, a check that could not run.
    Unknown, ExportFailed
}
