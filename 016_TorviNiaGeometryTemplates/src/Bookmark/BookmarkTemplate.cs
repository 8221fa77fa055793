/*
 * Declares an InvalidOperationException subtype that also carries a field and a code, and a record
 * that bundles a role, a CadRigidPose frame, Dx/Dy/Dz and a size list.
 */
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.Bookmark;

public sealed class BookmarkGenerationException(string field, string code, string message) : InvalidOperationException(message)
{
    public string Field { get; } = field;
    public string Code { get; } = code;
}

/// <summary>
/// Nothing here checks the values, so Size can have any number of entries.
/// </summary>
public sealed record BookmarkPrintSlot(
    string Role,
    CadRigidPose Frame,
    double Dx,
    double Dy,
    double Dz,
    IReadOnlyList<double> Size);
