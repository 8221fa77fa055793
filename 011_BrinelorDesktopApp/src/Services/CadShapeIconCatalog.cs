using Avalonia;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Maps a CAD shape definition to its icon path data held in the shared
/// application resource dictionary. Centralized here (instead of a per-call
/// <c>switch</c> in an icon block) so adding a shape adds exactly one entry, and
/// the same data the import gallery uses is what every primitive surface renders.
/// </summary>
public static class CadShapeIconCatalog
{
    /// <summary>
    /// Returns null for unknown ids, and ResolveSource turns that into an empty string. Some
    /// resource keys do not follow the shape names, for example the polygon prism uses the
    /// pentagonal icon.
    /// </summary>
    public static string? ResourceKey(string definitionId)
        => definitionId switch
        {
            "basic.box" => "Pp.Icon.Cad.Box",
            "basic.cylinder" => "Pp.Icon.Cad.Cylinder",
            "basic.sphere" => "Pp.Icon.Cad.Sphere",
            "basic.cone" => "Pp.Icon.Cad.Cone",
            "basic.frustum" => "Pp.Icon.Cad.Frustum",
            "basic.triangular-prism" => "Pp.Icon.Cad.TriangularPrism",
            "basic.rounded-box" => "Pp.Icon.Cad.RoundedBox",
            "basic.torus" => "Pp.Icon.Cad.Torus",
            "basic.tube" => "Pp.Icon.Cad.Tube",
            "basic.text" => "Pp.Icon.Cad.Text",
            "basic.wedge" => "Pp.Icon.Cad.Wedge",
            "basic.hemisphere" => "Pp.Icon.Cad.Hemisphere",
            "basic.capsule" => "Pp.Icon.Cad.Capsule",
            "basic.rounded-cylinder" => "Pp.Icon.Cad.RoundedCylinder",
            "creative.star-prism" => "Pp.Icon.Cad.Star",
            "basic.pyramid" => "Pp.Icon.Cad.Pyramid",
            "basic.polygon-prism" => "Pp.Icon.Cad.PentagonalPrism",
            "basic.hex-prism" => "Pp.Icon.Cad.HexagonalPrism",
            "basic.chamfered-box" => "Pp.Icon.Cad.ChamferedBox",
            _ => null,
        };

    /// <summary>
    /// Returns an empty string when there is no icon key, no running application, no resource for
    /// the current theme, or a resource that is not a string.
    /// </summary>
    public static string ResolveSource(string definitionId)
    {
        var key = ResourceKey(definitionId);
        var app = Avalonia.Application.Current;
        return key is not null && app is not null
               && app.TryGetResource(key, app.ActualThemeVariant, out var value)
               && value is string source
            ? source
            : string.Empty;
    }
}
