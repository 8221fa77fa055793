using TorviNia.Core.Editing;

namespace TorviNia.Core.Models;

/// <summary>
/// A Hole is cut away from Solid objects instead of adding material.
/// </summary>
public enum CadObjectRole
{
    Solid,
    Hole
}
