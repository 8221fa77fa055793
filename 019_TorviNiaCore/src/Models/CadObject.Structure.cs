using TorviNia.Core.Editing;

namespace TorviNia.Core.Models;

/// <summary>
/// A Hole is cut away from Solid objects instead of adding material.
/// </summary>
public enum CadObjectRole
{
    Solid,
    Hole,
    // Part 011 names it: the object that keeps an imported raw file's original.
    RawFileOriginal = 2
}
