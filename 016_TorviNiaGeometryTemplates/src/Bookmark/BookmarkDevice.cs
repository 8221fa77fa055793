/*
 * Describes a machine by id and X, Y, Z build volume, gives it a lookup key and display name, and
 * checks sizes against that volume.
 */
using System.Globalization;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

// A machine and its build volume; the default is the m100 at 100 x 100 x 100.
public sealed record BookmarkDevice(string Id, double X, double Y, double Z)
{
    public static BookmarkDevice Default { get; } = new("m100", 100, 100, 100);

    /// <summary>
    /// Invariant culture and round-trip formatting make the key identical on every locale, e.g.
    /// "m100|100|100|100".
    /// </summary>
    public string Key => string.Create(CultureInfo.InvariantCulture, $"{Id}|{X:R}|{Y:R}|{Z:R}");
    public IReadOnlyList<double> Size => [X, Y, Z];

    /// <summary>
    /// The m100 text is chosen by id alone, even when the dimensions differ from the default.
    /// </summary>
    public string Name
        => BookmarkStatusText.T(Id == Default.Id ? "bms.device.m100" : "bms.device", BookmarkParameterResolver.Size(Size));

    public bool Fits(IReadOnlyList<double> size)
    {
        ArgumentNullException.ThrowIfNull(size);
        return BookmarkGenerator.Fits(size, Size);
    }
}
