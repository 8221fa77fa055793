using TorviNia.Core.Editing;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace TorviNia.Core.Printing;

/// <summary>
/// Kinds of problem that can block or flag a print layout.
/// </summary>
public enum PrintIssueKind
{
    UnresolvedHole,
    FloatingObject,
    OutOfBuildVolume,
    ProceduralNotValidated,
    // Names part 011 uses: two output items whose placed bodies overlap.
    ObjectsOverlap
}

/// <summary>
/// Printer targets a layout can be prepared for.
/// </summary>
public enum PrinterModel
{
    Tina2S,
    Tina3,
    TinaUltra
}
