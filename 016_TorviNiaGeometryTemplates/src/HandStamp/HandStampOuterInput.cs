/*
 * Holds the outer-region parameters normalized from a spec, and produces a key that the model
 * builder puts into its cache key. The key begins with the source and then appends only the fields
 * that source uses: shape, width, height, corner radius and rotation for "lib", resource, rings,
 * length and rotation for "svg", and rings, drawing ids, length and rotation for "draw".
 */
using System.Text;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// The normalized outer-region input.
/// </summary>
public sealed record HandStampOuterInput
{
    public required string Source { get; init; }
    public string? Shape { get; init; }
    public double Width { get; init; }
    public double Height { get; init; }
    public double CornerRadius { get; init; }
    public double Length { get; init; }
    public double Rotation { get; init; }
    public IReadOnlyList<IReadOnlyList<CookieCutterPoint>>? SvgRings { get; init; }
    public string? SvgResource { get; init; }
    public IReadOnlyList<IReadOnlyList<CookieCutterPoint>>? DrawRings { get; init; }
    public IReadOnlyList<string>? DrawIds { get; init; }

    /// <summary>Canonical, byte-stable key covering every input that changes the outer region.</summary>
    public string Key
    {
        get
        {
            var builder = new StringBuilder($"outer|{Source}|");
            // Any other source value adds nothing after the prefix, so all such inputs share one
            // key whatever their dimensions.
            switch (Source)
            {
                case "lib":
                    builder.Append($"{Shape}|{HandStampGeometryCache.Num(Width)},"
                        + $"{HandStampGeometryCache.Num(Height)},{HandStampGeometryCache.Num(CornerRadius)},"
                        + $"{HandStampGeometryCache.Num(Rotation)}");
                    break;
                case "svg":
                    // Null rings are written as the literal "null".
                    builder.Append($"{SvgResource}|{(SvgRings != null ? HandStampGeometryCache.RingsKey(SvgRings) : "null")}"
                        + $"|{HandStampGeometryCache.Num(Length)},{HandStampGeometryCache.Num(Rotation)}");
                    break;
                case "draw":
                    // Drawing ids are joined with a unit separator, and "-" is written when there
                    // are none.
                    builder.Append($"{(DrawRings != null ? HandStampGeometryCache.RingsKey(DrawRings) : "null")}"
                        + $"|{(DrawIds != null ? string.Join("\u001F", DrawIds) : "-")}"
                        + $"|{HandStampGeometryCache.Num(Length)},{HandStampGeometryCache.Num(Rotation)}");
                    break;
            }

            return builder.ToString();
        }
    }
}
