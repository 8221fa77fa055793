namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The sponge rack's structure regions (the BookmarkRegions/BookmarkRegionGroup form): one region per group of
    // parts 019 SpongeRackParameterResolver builds, each revealing the settings group that shapes it
    // (Services/SpongeRackSettingsPresentation.cs tabs "sponge"/"drain"/"mount").

    /// <summary>The regions a style builds, in reading order: walls, grid and rails always; the S01 drain path
    /// and outlet, the S02 hanger or the S03 back plate.</summary>
    private static IReadOnlyList<string> SpongeRackRegions(string style) => style switch
    {
        "S01" => ["walls", "grid", "rails", "drain", "outlet"],
        "S02" => ["walls", "grid", "rails", "hook"],
        "S03" => ["walls", "grid", "rails", "plate"],
        _ => ["walls", "grid", "rails"],
    };

    /// <summary>The tab and group whose settings shape a region.</summary>
    private static (string Tab, string Group)? SpongeRackRegionGroup(string region) => region switch
    {
        "walls" => ("sponge", "size"),
        "grid" => ("drain", "grid"),
        "rails" => ("drain", "rails"),
        "drain" => ("drain", "slope"),
        "outlet" => ("drain", "outlet"),
        "hook" => ("mount", "hook"),
        "plate" => ("mount", "holes"),
        _ => null,
    };

    /// <summary>The region a model part belongs to, by its 019 part tag.</summary>
    private static string? SpongeRackRegionOf(string tag) => tag switch
    {
        "wall" => "walls",
        "floor" or "rib" => "grid",
        "frontRail" or "lip" => "rails",
        "drain" or "sill" => "drain",
        "spout" or "spoutWall" => "outlet",
        "bridge" or "arm" => "hook",
        "plate" or "fuse" => "plate",
        _ => null,
    };
}
