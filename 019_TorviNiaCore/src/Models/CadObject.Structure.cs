using TorviNia.Core.Editing;

namespace TorviNia.Core.Models;

/// <summary>
/// A Hole is cut away from Solid objects instead of adding material.
/// </summary>
public enum CadObjectRole
{
    Solid,
    Hole,
    // Names part 023 uses: cutters and negative bodies are holes, the other names are solids.
    Negative = Hole,
    HoleCutter = Hole,
    HoleTool = Hole,
    PartSolid = Solid,
    Physical = Solid,
    Production = Solid,
    Final = Solid,
    ReferenceGeometry = Solid,
    // Part 011 names it: the object that keeps an imported raw file's original.
    RawFileOriginal = 2
}
