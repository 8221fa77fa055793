/*
 * Outcome of a color part remap: unchanged, remapped, or capacity reached.
 */
namespace Brinelor.Desktop.Workspace;

public enum WorkspaceColorPartRemapResult
{
    Unchanged,
    Remapped,
    CapacityReached
}
