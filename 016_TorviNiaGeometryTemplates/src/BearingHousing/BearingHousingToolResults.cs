/*
 * Records carrying one tool or fastener check outcome: its key, label, state and the names listed
 * in Who.
 */
namespace TorviNia.Geometry.Templates.BearingHousing;

public sealed record BearingHousingToolResult(string Key, string Name, BearingHousingToolState State, IReadOnlyList<string> Who, string Why)
{
    /// <summary>
    /// Near, Bad and Unknown map to their own short keys; any other state falls through to "ok".
    /// </summary>
    public string StateKey => State switch
    {
        BearingHousingToolState.Near => "near",
        BearingHousingToolState.Bad => "bad",
        BearingHousingToolState.Unknown => "unk",
        _ => "ok",
    };
}

public sealed record BearingHousingFastenerBody(string Key, string Part, BearingHousingToolState State, IReadOnlyList<string> Who);
