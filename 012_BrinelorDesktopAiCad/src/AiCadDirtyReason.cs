/*
 * Names the reasons a design may be marked dirty, with None meaning no change.
 */
namespace Brinelor.Desktop.AiCad;

public enum AiCadDirtyReason
{
    None,
    Applied,
    NewProject,
    Parameters
}
