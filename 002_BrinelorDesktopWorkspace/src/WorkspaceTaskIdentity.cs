/*
 * Immutable record of a task's names, paths, CAD source JSON and demo flag.
 */
namespace Brinelor.Desktop.Workspace;

public sealed record WorkspaceTaskIdentity(
    string TaskName,
    string ModelName,
    string ModelPath,
    string ProjectPath,
    string AutomaticProjectPath,
    string CadSourceJson,
    bool IsBundledDemo);
